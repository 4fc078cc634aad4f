/*
 * Keeps a set of weekdays as an integer bit mask, from Sunday 1 through Saturday 64, plus 128 for
 * all days, with one bool field per bit. The constructor unpacks the mask into the bools. Each Is
 * property setter updates its bool and sets or clears the matching bit. DaysofWeek exposes the raw
 * integer for storage; for example, 65 unpacks to Sunday and Saturday true and every other day
 * false.
 */
using System;

namespace Platforms
{
    #region Class DaysOfWeek

    /// <summary>
    /// DaysOfWeek provides an easy way to create and
    /// maintain the dynamic Int16 which is required
    /// to store selected options.
    /// </summary>
    public class DaysOfWeek
    {
        private bool bSunday;
        private bool bMonday;
        private bool bTuesday;
        private bool bWednesday;
        private bool bThursday;
        private bool bFriday;
        private bool bSaturday;
        private bool bAllDays;
        /// <summary>
        /// The packed mask returned by DaysofWeek; each setter changes only its own bit, so bits
        /// above 128 pass through untouched.
        /// </summary>
        private int nDaysofWeek;
        /// <summary>
        /// Adds the Day of week to the current value held by nDaysofWeek</summary>
        public void vAddDay(enumDaysOfTheWeek enumDaysOfWeek)
        {
            // Bitwise OR, so adding a day that is already present changes nothing. Starting from
            // 1, adding Friday gives 33, and adding Friday again still gives 33.
            nDaysofWeek |= (int)enumDaysOfWeek;
            return;
        }

        /// <summary>
        /// Required Constructor. Populates the Boolean properties based upon the supplied Int parameter.</summary>
        public DaysOfWeek(int nDaysofWeek)
        {
            this.nDaysofWeek = nDaysofWeek;
            // Convert.ToBoolean on an int is true for any non-zero value, so each masked result is
            // true exactly when its bit is set.
            this.bSunday = System.Convert.ToBoolean((nDaysofWeek & 1));
            this.bMonday = System.Convert.ToBoolean((nDaysofWeek & 2));
            this.bTuesday = System.Convert.ToBoolean((nDaysofWeek & 4));
            this.bWednesday = System.Convert.ToBoolean((nDaysofWeek & 8));
            this.bThursday = System.Convert.ToBoolean((nDaysofWeek & 16));
            this.bFriday = System.Convert.ToBoolean((nDaysofWeek & 32));
            this.bSaturday = System.Convert.ToBoolean((nDaysofWeek & 64));
            this.bAllDays = System.Convert.ToBoolean((nDaysofWeek & 128));
        }
        #region DaySet/Status properties
        public bool IsSunday
        {
            get { return bSunday; }
            set
            {
                bSunday = value;

                // Setting the day uses OR and clearing it uses AND NOT. For example, clearing
                // Sunday on 3 gives 3 & ~1 = 2, and every other bit stays as it was.
                if (bSunday)
                    nDaysofWeek |= 1;
                else
                    nDaysofWeek &= ~1;

                return;
            }
        }
        public bool IsMonday
        {
            get { return bMonday; }
            set
            {
                bMonday = value;

                if (bMonday)
                    nDaysofWeek |= 2;
                else
                    nDaysofWeek &= ~2;

                return;
            }
        }
        public bool IsTuesday
        {
            get { return bTuesday; }
            set
            {
                bTuesday = value;

                if (bTuesday)
                    nDaysofWeek |= 4;
                else
                    nDaysofWeek &= ~4;

                return;
            }
        }
        public bool IsWednesday
        {
            get { return bWednesday; }
            set
            {
                bWednesday = value;

                if (bWednesday)
                    nDaysofWeek |= 8;
                else
                    nDaysofWeek &= ~8;

                return;
            }
        }
        public bool IsThursday
        {
            get { return bThursday; }
            set
            {
                bThursday = value;

                if (bThursday)
                    nDaysofWeek |= 16;
                else
                    nDaysofWeek &= ~16;

                return;
            }
        }
        public bool IsFriday
        {
            get { return bFriday; }
            set
            {
                bFriday = value;

                if (bFriday)
                    nDaysofWeek |= 32;
                else
                    nDaysofWeek &= ~32;

                return;
            }
        }
        public bool IsSaturday
        {
            get { return bSaturday; }
            set
            {
                bSaturday = value;

                if (bSaturday)
                    nDaysofWeek |= 64;
                else
                    nDaysofWeek &= ~64;

                return;
            }
        }
        public bool IsAllDays
        {
            get { return bAllDays; }
            set
            {
                bAllDays = value;

                if (bAllDays)
                    nDaysofWeek |= 128;
                else
                    nDaysofWeek &= ~128;

                return;
            }
        }

        public int DaysofWeek
        {
            get { return nDaysofWeek; }
            set { nDaysofWeek = value; }
        }
        #endregion
        /// <summary>
        /// Flag values match the mask bits above, so casting a member to int gives its bit. The
        /// three-letter names are aliases with the same values.
        /// </summary>
        public enum enumDaysOfTheWeek
        {
            Sunday = 1,
            Monday = 2,
            Tuesday = 4,
            Wednesday = 8,
            Thursday = 16,
            Friday = 32,
            Saturday = 64,
            AllDays = 128,
            SUN = Sunday, MON = Monday, TUE = Tuesday, WED = Wednesday, THU = Thursday, FRI = Friday, SAT = Saturday, ALL_DAYS = AllDays
        }
    }
    #endregion
}
