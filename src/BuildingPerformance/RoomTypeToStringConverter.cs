/*
 * Turns a room type into its localized display string for the thermal comfort views. The input is
 * an untyped object. A RoomType with a listed arm gets its own resource string. A value that is
 * not a RoomType, null included, or a RoomType with no listed arm, falls through to the shared
 * unknown-room-type string, so the method never returns a type name or throws for bad input.
 */
using Eltador.BuildingPerformance;
using Eltador.Localization;

namespace Eltador.ViewModels.BuildingPerformance;

using BuildingPerformance = Eltador.Localization.BuildingPerformance;

/// <summary>
/// Stateless holder for the conversion. The resource class is reached through the alias above,
/// which points at the localization resource set of the same name as the namespace.
/// </summary>
public static class RoomTypeToStringConverter
{
    /// <summary>
    /// Takes object rather than RoomType so callers can pass a boxed, nullable or unrelated value
    /// straight through. For example, a RoomType.Kitchen gives the kitchen string, while null or a
    /// string argument gives the unknown string.
    /// </summary>
    public static string Convert(object value)
    {
        // The pattern test and the discard arm both end in the same unknown string. So an enum
        // value added later without an arm here shows as unknown rather than failing.
        return value is RoomType type
            ? type switch
              {
                  RoomType.AtriumOrLobby      => BuildingPerformance.ThermalComfort_AtriumOrLobbyRoomType,
                  RoomType.Auditorium         => BuildingPerformance.ThermalComfort_AuditoriumRoomType,
                  RoomType.BankSaloon         => BuildingPerformance.ThermalComfort_BankSaloonRoomType,
                  RoomType.Bathroom           => BuildingPerformance.ThermalComfort_BathroomRoomType,
                  RoomType.Bedroom            => BuildingPerformance.ThermalComfort_BedroomRoomType,
                  RoomType.Classroom          => BuildingPerformance.ThermalComfort_ClassroomRoomType,
                  RoomType.Corridor           => BuildingPerformance.ThermalComfort_CorridorRoomType,
                  RoomType.DiningArea         => BuildingPerformance.ThermalComfort_DiningAreaRoomType,
                  RoomType.Dormitory          => BuildingPerformance.ThermalComfort_DormitoryRoomType,
                  RoomType.DressingRoom       => BuildingPerformance.ThermalComfort_DressingRoomRoomType,
                  RoomType.ExaminationRoom    => BuildingPerformance.ThermalComfort_ExaminationRoomRoomType,
                  RoomType.ExhibitionSpace    => BuildingPerformance.ThermalComfort_ExhibitionSpaceRoomType,
                  RoomType.FitnessCenter      => BuildingPerformance.ThermalComfort_FitnessCenterRoomType,
                  RoomType.FoodPreparationArea => BuildingPerformance.ThermalComfort_FoodPreparationAreaRoomType,
                  RoomType.GuestRoom          => BuildingPerformance.ThermalComfort_GuestRoomRoomType,
                  RoomType.InternalParking    => BuildingPerformance.ThermalComfort_InternalParkingRoomType,
                  RoomType.Kitchen            => BuildingPerformance.ThermalComfort_KitchenRoomType,
                  RoomType.Laboratory         => BuildingPerformance.ThermalComfort_LaboratoryRoomType,
                  RoomType.LaundryRoom        => BuildingPerformance.ThermalComfort_LaundryRoomRoomType,
                  RoomType.Library            => BuildingPerformance.ThermalComfort_LibraryRoomType,
                  RoomType.LivingRoom         => BuildingPerformance.ThermalComfort_LivingRoomRoomType,
                  RoomType.Lounge             => BuildingPerformance.ThermalComfort_LoungeRoomType,
                  RoomType.MechanicalRoom     => BuildingPerformance.ThermalComfort_MechanicalRoomRoomType,
                  RoomType.MeetingRoom        => BuildingPerformance.ThermalComfort_MeetingRoomRoomType,
                  RoomType.OpenPlanLivingKitchen => BuildingPerformance.ThermalComfort_OpenPlanLivingKitchenRoomType,
                  RoomType.OpenPlanOffice     => BuildingPerformance.ThermalComfort_OpenPlanOfficeRoomType,
                  RoomType.OperatingRoom      => BuildingPerformance.ThermalComfort_OperatingRoomRoomType,
                  RoomType.PatientRoom        => BuildingPerformance.ThermalComfort_PatientRoomRoomType,
                  RoomType.Pharmacy           => BuildingPerformance.ThermalComfort_PharmacyRoomType,
                  RoomType.PrivateOffice      => BuildingPerformance.ThermalComfort_PrivateOfficeRoomType,
                  RoomType.ReligiousFacility  => BuildingPerformance.ThermalComfort_ReligiousFacilityRoomType,
                  RoomType.Restroom           => BuildingPerformance.ThermalComfort_RestroomRoomType,
                  RoomType.RetailSpace        => BuildingPerformance.ThermalComfort_RetailSpaceRoomType,
                  RoomType.SportArena         => BuildingPerformance.ThermalComfort_SportArenaRoomType,
                  RoomType.Stairwell          => BuildingPerformance.ThermalComfort_StairwellRoomType,
                  RoomType.StorageRoom        => BuildingPerformance.ThermalComfort_StorageRoomRoomType,
                  RoomType.Workshop           => BuildingPerformance.ThermalComfort_WorkshopRoomType,
                  _                           => BuildingPerformance.ThermalComfort_UnknownRoomType
              }
            : BuildingPerformance.ThermalComfort_UnknownRoomType;
    }
}
