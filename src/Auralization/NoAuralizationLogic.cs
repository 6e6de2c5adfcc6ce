using System;

namespace Eltador.ViewModels.Auralization
{
    /// <summary>
    /// For hosts without sound simulation. Reading always gives false.
    /// </summary>
    public class NoAuralizationLogic : ObservableObject, IAuralizationLogic
    {
        /// <summary>
        /// Determines if the auralization is enabled.
        /// </summary>
        public bool IsAuralizationEnabled
        {
            get
            {
                return false;
            }

            set
            {
                // Setting false is accepted and does nothing. Setting true throws.
                if (value)
                {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Determines if auralization is supported at all.
        /// </summary>
        public bool IsAuralizationSupported
        {
            get
            {
                return false;
            }
        }
    }
}
