using System;
using Eltador.Localization;

namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// Represents a collaboration user.
    /// </summary>
    public class CollaborationUser
    {
        /// <summary>
        /// The user's database ID.
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// The user's username.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The user's email, can be null or empty.
        /// </summary>
        public string? Email { get; private set; }

        /// <summary>
        /// The GUID that identifies this user's avatar.
        /// </summary>
        public Guid Avatar { get; private set; }
        
        /// <summary>
        /// Construct a collaboration user.
        /// </summary>
        public CollaborationUser(int id, string name, string? email, Guid avatar)
        {
            Id = id;
            Name = name;
            Email = email;
            Avatar = avatar;
        }

        /// <summary>
        /// Update name, email address and avatar.
        /// Cannot change ID.
        /// </summary>
        public void Update(CollaborationUser template)
        {
            // The ID is the identity key, so updates from a different user are rejected rather
            // than merged.
            if (template.Id != Id)
                throw new ArgumentException("User data update cannot change the user ID.");

            Name = template.Name;
            Email = template.Email;
            Avatar = template.Avatar;
        }

        /// <summary>
        /// The unknown user.
        /// </summary>
        public static CollaborationUser Unkown { get; } =
            new CollaborationUser(-1, Miscellaneous.Generic_UnknownItem_Name, null, Guid.Empty);
    }
}
