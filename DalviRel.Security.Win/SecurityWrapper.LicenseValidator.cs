using System;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        private static partial class LicenseValidator
        {
            private static int _gracePeriod = 30; //the number of days we allow the user to use the software if out registered.
            private static int _registerExpirationPeriod = 30; //the number of days we allow the user to use the software if out registered.

            /// <summary>
            /// Returns true only when the stored check date is earlier than now, and then moves it
            /// forward to now. A stored date at or after the current time returns false and leaves
            /// the date unchanged.
            /// </summary>
            private static bool CheckLastLicenseCheckDate(LicenseFile localLicenseFile)
            {
                DateTime serverDateTime = DateTime.Now.ToLocalTime();
                if (localLicenseFile.LastLicenseCheckDate < serverDateTime)
                {
                    localLicenseFile.LastLicenseCheckDate = serverDateTime;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The server's expiration date is copied into the local file before the comparison, so
            /// the local file takes the server value even when the result is false.
            /// </summary>
            private static bool CheckExpirationDate(LicenseFile localLicenseFile, LicenseFile serverLicenseFile)
            {
                // make sure the time has not passed since the last upgrade.
                DateTime serverDateTime = DateTime.Now.ToLocalTime();

                // This copy is made whatever the outcome, so the local expiration always matches
                // the server's afterwards.
                localLicenseFile.ExpirationDate = serverLicenseFile.ExpirationDate;
                if (localLicenseFile.ExpirationDate < serverDateTime)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Compares only the date already stored in the local file; nothing is copied or
            /// changed.
            /// </summary>
            private static bool CheckExpirationDate(LicenseFile localLicenseFile)
            {
                // make sure the time has not passed since the last upgrade.
                DateTime serverDateTime = DateTime.Now.ToLocalTime();

                if (localLicenseFile.ExpirationDate < serverDateTime)
                {
                    return false;
                }
                return true;
            }
        }
    }
}
