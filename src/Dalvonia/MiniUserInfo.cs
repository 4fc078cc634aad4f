/*
 * Holds plan type, used computers, computer capacity and a cold cap as public fields.
 */
using System;
namespace Dalvonia
{
    public class MiniUserInfo
    {
        public OnlineSettings.PlanType PlanType;
        public int UsedComputers;
        public int ComputersCapacity;
        public UInt64 ColdCap;

        public MiniUserInfo()
        {
        }
    }
}
