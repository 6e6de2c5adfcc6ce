using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// A user as named in BCF markup. Id holds the login name, not a number like the user ids in
    /// the tracker's own objects.
    /// </summary>
    [Serializable]
    public class BimTrackBcfUser
    {
        /// <summary>
        /// This is used in place of a human name, usually entered by the user on login (e.g. "jdoe@example.com") http://build.buildingsmart.org/projects/BCF--2/wiki/Bcf-xml-documentation#markup
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
