/*
 * Holds a packed integer of user flags and exposes each bit as a bool property. The constructor
 * tests each bit once and caches the result in a bool field. Each property setter then updates
 * both its bool field and the matching bit of nUserFlags, so UsersFlags reflects changes made
 * through the properties. Bits without a property, such as InvalidFlag, are kept in the integer
 * untouched.
 */
using System;

namespace Dalvonia
{
    public class UserFlags
    {
        private bool bPolicyUpdated;
        private bool bRemoteRestore;
        private bool bGlacierReauth;
        private bool bFilesVerify;
        private bool bAccountUpdated;
        private bool bSoftwareUpdated;
        private bool bUrgentUpdate; 
        private bool bMandatoryUpdate;
        private bool bHashDeleted;
        private bool bIsSendLogsStartBackup;
        private bool bIsSendLogsNoBackup;
        private bool bIsSendLogsAfterDay;

        private int nUserFlags;


        /// <summary>
        /// Every value is a distinct power of two from 1 to 4096, so members can be combined with |
        /// and tested with &amp; without overlapping.
        /// </summary>
        public enum FlagsNumbers
        {
            IsPolicyUpdated = 1,
            IsAccountUpdated = 2,
            IsSoftwareUpdated = 4,
            IsHashDeleted = 8,
            SendLogsForceBackup = 16,
            SendLogsNoBackup = 32,
            SendLogsAfterDay = 64,
            IsRemoteRestore = 128,
            InvalidFlag = 256,
            HasMissingFiles = 512,
            UrgentUpdate = 1024,
            MandatoryUpdate = 2048,
            NeedFilesVerify = 4096
        }


        /// <summary>
        /// Unpacks each bit into its bool; InvalidFlag (256) has none.
        /// </summary>
        public UserFlags(int flags)
        {
            // Example: flags 1030 is 1024 + 4 + 2, so UrgentUpdate, IsSoftwareUpdated and
            // IsAccountUpdated become true and the rest false. Convert.ToBoolean treats any
            // nonzero masked value, such as 4, as true.
            nUserFlags = flags;
            bPolicyUpdated = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsPolicyUpdated);
            bAccountUpdated = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsAccountUpdated);
            bSoftwareUpdated = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsSoftwareUpdated);
            bHashDeleted = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsHashDeleted);
            bRemoteRestore = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsRemoteRestore);
            // This field is read from the HasMissingFiles bit (512), and its property writes that
            // same bit.
            bGlacierReauth = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.HasMissingFiles);
            bUrgentUpdate = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.UrgentUpdate);
            bMandatoryUpdate = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.MandatoryUpdate);
            bFilesVerify = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.NeedFilesVerify);
            bIsSendLogsStartBackup = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.SendLogsForceBackup);
            bIsSendLogsNoBackup = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.SendLogsNoBackup);
            bIsSendLogsAfterDay = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.SendLogsAfterDay);
        }

        #region Properties
        public bool IsPolicyUpdated
        {
            get { return bPolicyUpdated; }
            set 
            { 
                bPolicyUpdated = value;
                // Setting ORs the bit in; clearing ANDs with its complement, leaving every other
                // bit alone. Example: nUserFlags 5 with false gives 5 & ~1 = 4.
                if (bPolicyUpdated)
                    nUserFlags |= (int)FlagsNumbers.IsPolicyUpdated;
                else
                    nUserFlags &= ~(int)FlagsNumbers.IsPolicyUpdated;
            }
        }

        public bool IsRemoteRestore
        {
            get { return bRemoteRestore; }
            set
            {
                bRemoteRestore = value;
                if (bRemoteRestore)
                    nUserFlags |= (int)FlagsNumbers.IsRemoteRestore;
                else
                    nUserFlags &= ~(int)FlagsNumbers.IsRemoteRestore;
            }
        }

        public bool IsGlacierReauth
        {
            get { return bGlacierReauth; }
            set
            {
                bGlacierReauth = value;
                // Toggles bit 512 (HasMissingFiles), matching the bit the constructor reads for
                // this field.
                if (bGlacierReauth)
                    nUserFlags |= (int)FlagsNumbers.HasMissingFiles;
                else
                    nUserFlags &= ~(int)FlagsNumbers.HasMissingFiles;
            }
        }

        public bool IsFilesVerify
        {
            get { return bFilesVerify; }
            set
            {
                bFilesVerify = value;
                // Toggles bit 4096 (NeedFilesVerify), the highest bit defined.
                if (bFilesVerify)
                    nUserFlags |= (int)FlagsNumbers.NeedFilesVerify;
                else
                    nUserFlags &= ~(int)FlagsNumbers.NeedFilesVerify;
            }
        }

        public bool IsAccountUpdated
        {
            get { return bAccountUpdated; }
            set
            {
                bAccountUpdated = value;
                if(bAccountUpdated)
                    nUserFlags |=  (int)FlagsNumbers.IsAccountUpdated;
                else
                    nUserFlags &=  ~(int)FlagsNumbers.IsAccountUpdated;
            }
        }

        public bool IsSoftwareUpdated
        {
            get { return bSoftwareUpdated; }
            set
            {
                bSoftwareUpdated = value;
                if (bSoftwareUpdated)
                    nUserFlags |= (int)FlagsNumbers.IsSoftwareUpdated;
                else
                    nUserFlags &= ~(int)FlagsNumbers.IsSoftwareUpdated;
            }
        }

        public bool UrgentUpdate
        {
            get { return bUrgentUpdate; }
            set
            {
                bUrgentUpdate = value;
                // Toggles bit 1024; MandatoryUpdate below uses the separate bit 2048, so both can
                // be set at once.
                if (bUrgentUpdate)
                    nUserFlags |= (int)FlagsNumbers.UrgentUpdate;
                else
                    nUserFlags &= ~(int)FlagsNumbers.UrgentUpdate;
            }
        }

        public bool MandatoryUpdate
        {
            get { return bMandatoryUpdate; }
            set
            {
                bMandatoryUpdate = value;
                if (bMandatoryUpdate)
                    nUserFlags |= (int)FlagsNumbers.MandatoryUpdate;
                else
                    nUserFlags &= ~(int)FlagsNumbers.MandatoryUpdate;
            }
        }
        
        public bool IsHashDeleted
        {
            get { return bHashDeleted; }
            set
            {
                bHashDeleted = value;
                if(bHashDeleted)
                    nUserFlags |=  (int)FlagsNumbers.IsHashDeleted;
                else
                    nUserFlags &=  ~(int)FlagsNumbers.IsHashDeleted;
            }
        }
        public bool IsSendLogsStartBackup
        {
            get { return bIsSendLogsStartBackup; }
            set
            {
                bIsSendLogsStartBackup = value;
                // This property is backed by the SendLogsForceBackup bit (16).
                if (bIsSendLogsStartBackup)
                    nUserFlags |= (int)FlagsNumbers.SendLogsForceBackup;
                else
                    nUserFlags &= ~(int)FlagsNumbers.SendLogsForceBackup;
            }
        }
        public bool IsSendLogsNoBackup
        {
            get { return bIsSendLogsNoBackup; }
            set
            {
                bIsSendLogsNoBackup = value;
                // Bit 32 (SendLogsNoBackup). It is independent of bit 16 and bit 64, so the three
                // log flags can be set together.
                if (bIsSendLogsNoBackup)
                    nUserFlags |= (int)FlagsNumbers.SendLogsNoBackup;
                else
                    nUserFlags &= ~(int)FlagsNumbers.SendLogsNoBackup;
            }
        }
        public bool IsSendLogsAfterDay
        {
            get { return bIsSendLogsAfterDay; }
            set
            {
                bIsSendLogsAfterDay = value;
                // Bit 64 (SendLogsAfterDay).
                if (bIsSendLogsAfterDay)
                    nUserFlags |= (int)FlagsNumbers.SendLogsAfterDay;
                else
                    nUserFlags &= ~(int)FlagsNumbers.SendLogsAfterDay;
            }
        }

        public int UsersFlags
        {
            get { return nUserFlags; }
            // Assigning here replaces the integer only; the bool fields keep their earlier values.
            // For example, after UsersFlags = 1 on an instance built from 0, IsPolicyUpdated still
            // returns false.
            set { nUserFlags = value; }
        }
        #endregion
    }
}
