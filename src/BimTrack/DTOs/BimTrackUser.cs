/*
 * Serializable BIM Track user: numeric id, first and last name, email and the Uri of an avatar.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class BimTrackUser
    {
        public int Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public Uri AvatarUrl { get; set; }
    }
}
