using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Dalvonia
{
    /// <summary>
    /// Helper class to carry an integer that represents a list of connections types allowed by dalvonia,
    /// THe host will be asked to report back with the currently used receivedConnectionType which is a true value that is joined using | 
    /// </summary>
    public class ConnectionsType
    {
        /// <summary>
        /// True when isLan connection
        /// </summary>
        private bool bLAN;
        /// <summary>
        /// True when this machine have a wifi connection
        /// </summary>
        private bool bWiFi;
        /// <summary>
        /// True when this machine have a 3g conncetion
        /// </summary>
        private bool b3G;
        /// <summary>
        /// Incomin or ooutgoing integer that represents a combination of the types mentioned above as bits
        /// </summary>
        private int nConnectionsTypes;

        public ConnectionsType()
        { }

        /// <summary>
        /// Gets active connection from native platform infrastructure and puts it into a list 
        /// before returning a List<Platforms.Platform.ConnectionsTypeEnum>     
        /// </summary>
        /// <returns></returns>
        private List<Platforms.Platform.ConnectionsTypeEnum> GetConnectionType()
        {
            List<Platforms.Platform.ConnectionsTypeEnum> currentlyAvailableConnectionTypes;

            try
            {
                // If interface detection fails, the list holds only CONNECTTYPE_UNKNOWN, which
                // bIsConnectionTypeAllowed treats as allowed.
                currentlyAvailableConnectionTypes = Platforms.Platform.GetMachineAvailableNetworkInterfaces();
            }
            catch
            {
                currentlyAvailableConnectionTypes = new List<Platforms.Platform.ConnectionsTypeEnum>();
                currentlyAvailableConnectionTypes.Add(Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_UNKNOWN);
            }

            Console.WriteLine("\n\n\n********************************* Entered Dalvonia.ConnectionsType.GetConnectionType *************************************\n\n");

            Console.WriteLine("Available Network Interfaces Count : {0}", currentlyAvailableConnectionTypes.Count);

            foreach (Platforms.Platform.ConnectionsTypeEnum currConnectionType in currentlyAvailableConnectionTypes)
                Console.WriteLine("\t\t * {0}", currConnectionType);

            Console.WriteLine("\n\n\n\n\n\n");

            return currentlyAvailableConnectionTypes;
        }

        /// <summary>
        /// Checkes availibility of current used connection obtained through GetConnectionType against settings Connection allowed type
        /// </summary>
        /// <returns>bool indecator that shows whether it is currently allowed to connect thorugh this network using looked for connection type settings.</returns>
        public bool bIsConnectionTypeAllowed()
        {
            Console.WriteLine("\n\n\n********************************* Entered Dalvonia.ConnectionsType.bIsConnectionTypeAllowed *************************************\n\n");

            Settings oSettings = Settings.GetInstance();

            List<Platforms.Platform.ConnectionsTypeEnum> currentlyAvailableConnectionTypes = GetConnectionType();

            // The allowed set comes from the configured bit mask, decoded through the int
            // constructor.
            ConnectionsType oAllowedConnectionTypes = new ConnectionsType(oSettings._Configurations.AllowedConnectionsTypes);

            Console.WriteLine("bIsConnectionTypeAllowed . search the Received Current Connection Types : ");

            // Returns true on the first interface whose type is allowed; if none is allowed, the
            // result is false, and an empty list also gives false.
            foreach (Platforms.Platform.ConnectionsTypeEnum availableConnectionType in currentlyAvailableConnectionTypes)
            {
                foreach (Platforms.Platform.ConnectionsTypeEnum currConnectionType in currentlyAvailableConnectionTypes)
                    Console.WriteLine("Current Available ConnectionType in Machine :{0}", currConnectionType);

                if (oAllowedConnectionTypes.Is3G && availableConnectionType == Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_3G)
                    return true;

                if (oAllowedConnectionTypes.IsLAN && availableConnectionType == Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_LAN)
                    return true;

                if (oAllowedConnectionTypes.IsWiFi && availableConnectionType == Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_WIFI)
                    return true;

                // An interface of unknown type always allows backup, whatever is configured.
                if (availableConnectionType == Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_UNKNOWN)
                {
                    Debug.Print(" Connection type unknown from Available, return true\n\n\n\n\n\n");
                    return true;
                }
                Debug.Print("This Connection Type {0} wasn't found in in Allowed connection types\n", availableConnectionType);
            }

            Debug.Print("Couldn't find any of the allowed connection times into the Available, return FALSE.\n\n\n\n\n\n");

            return false;
        }


        public void vAddConnectionType(Platforms.Platform.ConnectionsTypeEnum connectionsType)
        {
            // Sets a bit and refreshes the boolean fields from the mask.
            nConnectionsTypes |= (int)connectionsType;
            bLAN = Convert.ToBoolean(nConnectionsTypes & (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_LAN);
            bWiFi = Convert.ToBoolean(nConnectionsTypes & (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_WIFI);
            b3G = Convert.ToBoolean(nConnectionsTypes & (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_3G);
        }

        /// <summary>
        /// Custom constructor that takes an integer option where it decides which types to be treated as boolean true (Bits 0:2[LSB], 1 = true, 0 = false)
        /// </summary>
        /// <param name="nConnectionsType">Represents a 32 bit signed integer, where the value of the first 3 bits defines the type </param>
        public ConnectionsType(int nConnectionsType)
        {
            Debug.Print("Dalvonia.ConnectionType Constructor received : {0} (HEX: {0:X})", nConnectionsType);
            Console.WriteLine("Calculating bWifi as Integer  {0} & {1} = {2}   HEX ==> {0:X} & {1:X} = {2:X}", nConnectionsType, (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_WIFI, nConnectionsType & (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_WIFI);

            nConnectionsTypes = nConnectionsType;

            // Each flag is true when its bit is set; bits for other kinds stay in the mask but are
            // not read as booleans.
            bLAN = Convert.ToBoolean(nConnectionsType & (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_LAN);
            bWiFi = Convert.ToBoolean(nConnectionsType & (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_WIFI);
            b3G = Convert.ToBoolean(nConnectionsType & (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_3G);

            Debug.Print("Dalvonia.ConnectionType IsItLAN {0} , IsWiFi {1} , is 3G {2} ", bLAN, bWiFi, b3G);
        }

        /// <summary>
        /// [Getter/Setter]
        /// Represents the enumerated form of the possible connections Dalvonia know about through it's enumerated connections types
        /// Bits 0-2 represent the flags.
        /// </summary>
        public bool IsLAN
        {
            get
            {
                return bLAN;
            }
            set
            {
                bLAN = value;
                if (bLAN)
                    nConnectionsTypes |= (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_LAN;
                else
                    nConnectionsTypes &= ~(int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_LAN;
            }
        }

        public bool IsWiFi
        {
            get
            {
                return bWiFi;
            }
            set
            {
                bWiFi = value;
                if (bWiFi)
                    nConnectionsTypes |= (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_WIFI;
                else
                    nConnectionsTypes &= ~(int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_WIFI;
            }
        }

        public bool Is3G
        {
            get
            {
                return b3G;
            }
            set
            {
                b3G = value;
                if (b3G)
                    nConnectionsTypes |= (int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_3G;
                else
                    nConnectionsTypes &= ~(int)Platforms.Platform.ConnectionsTypeEnum.CONNECTTYPE_3G;
            }
        }

        /// <summary>
        /// [Getter\Setter]
        /// Represent a possible combination of the connection types 
        /// </summary>
        public int nConnectionsType
        {
            get
            {
                return nConnectionsTypes;
            }
            // Sets the raw mask only; the boolean fields keep their old values.
            set
            {
                nConnectionsTypes = value;
            }
        }
    }
}
