// Replacement for the maker's library Eltador.Localization: the English string resources "BuildingPerformance".
using System.Resources;

namespace Eltador.Localization;

public static class BuildingPerformance
{
    /// <summary>
    /// Lookups through this manager read this class's own static string properties by name and
    /// ignore any culture passed, so every language gives the same English text. ResourceManager
    /// proper falls back through satellite resources for the requested or current UI culture. Names
    /// with '.' are also tried with '_' here.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(BuildingPerformance));

    public static string Dashboard_EnergyEndUse_Cooling => "Cooling";
    public static string Dashboard_EnergyEndUse_Equipment => "Equipment";
    public static string Dashboard_EnergyEndUse_Heating => "Heating";
    public static string Dashboard_EnergyEndUse_HotWater => "Hot water";
    public static string Dashboard_EnergyEndUse_Lighting => "Lighting";
    public static string ReportExport_Dialog_Imperial_Text => "Imperial";
    public static string ReportExport_Dialog_Metric_Text => "Metric";
    public static string SectionTool_Level_Text => "Level";
    public static string ThermalComfort_EnergyPerformanceAnalysis_Title => "Energy Performance Analysis";
    public static string ThermalComfort_Error_InvalidRoomIdFormat => "The room ID has an invalid format.";
    public static string ThermalComfort_AtriumOrLobbyRoomType => "Atrium or lobby";
    public static string ThermalComfort_AuditoriumRoomType => "Auditorium";
    public static string ThermalComfort_BankSaloonRoomType => "Bank saloon";
    public static string ThermalComfort_BathroomRoomType => "Bathroom";
    public static string ThermalComfort_BedroomRoomType => "Bedroom";
    public static string ThermalComfort_ClassroomRoomType => "Classroom";
    public static string ThermalComfort_CorridorRoomType => "Corridor";
    public static string ThermalComfort_DiningAreaRoomType => "Dining area";
    public static string ThermalComfort_DormitoryRoomType => "Dormitory";
    public static string ThermalComfort_DressingRoomRoomType => "Dressing room";
    public static string ThermalComfort_ExaminationRoomRoomType => "Examination room";
    public static string ThermalComfort_ExhibitionSpaceRoomType => "Exhibition space";
    public static string ThermalComfort_FitnessCenterRoomType => "Fitness center";
    public static string ThermalComfort_FoodPreparationAreaRoomType => "Food preparation area";
    public static string ThermalComfort_GuestRoomRoomType => "Guest room";
    public static string ThermalComfort_InternalParkingRoomType => "Internal parking";
    public static string ThermalComfort_KitchenRoomType => "Kitchen";
    public static string ThermalComfort_LaboratoryRoomType => "Laboratory";
    public static string ThermalComfort_LaundryRoomRoomType => "Laundry room";
    public static string ThermalComfort_LibraryRoomType => "Library";
    public static string ThermalComfort_LivingRoomRoomType => "Living room";
    public static string ThermalComfort_LoungeRoomType => "Lounge";
    public static string ThermalComfort_MechanicalRoomRoomType => "Mechanical room";
    public static string ThermalComfort_MeetingRoomRoomType => "Meeting room";
    public static string ThermalComfort_OpenPlanLivingKitchenRoomType => "Open-plan living and kitchen";
    public static string ThermalComfort_OpenPlanOfficeRoomType => "Open-plan office";
    public static string ThermalComfort_OperatingRoomRoomType => "Operating room";
    public static string ThermalComfort_PatientRoomRoomType => "Patient room";
    public static string ThermalComfort_PharmacyRoomType => "Pharmacy";
    public static string ThermalComfort_PrivateOfficeRoomType => "Private office";
    public static string ThermalComfort_ReligiousFacilityRoomType => "Religious facility";
    public static string ThermalComfort_RestroomRoomType => "Restroom";
    public static string ThermalComfort_RetailSpaceRoomType => "Retail space";
    public static string ThermalComfort_SportArenaRoomType => "Sport arena";
    public static string ThermalComfort_StairwellRoomType => "Stairwell";
    public static string ThermalComfort_StorageRoomRoomType => "Storage room";
    public static string ThermalComfort_UnknownRoomType => "Unknown room type";
    public static string ThermalComfort_WorkshopRoomType => "Workshop";
}
