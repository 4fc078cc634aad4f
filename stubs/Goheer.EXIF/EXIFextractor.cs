// Stand-in for Goheer.EXIF.EXIFextractor, the third-party EXIF reader (not served) that
// ThumbnailsManager uses. Reads the named tags from Bitmap.PropertyItems; only the names the
// program asks for are known, and a missing tag reads as null.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace Goheer.EXIF
{
    public class EXIFextractor
    {
        private static readonly Dictionary<string, int> _dicTagIds = new Dictionary<string, int>
        {
            { "Image Description", 0x010E }, { "Equip Model", 0x0110 }, { "Orientation", 0x0112 },
            { "Date Time", 0x0132 }, { "Image Title", 0x0320 }, { "Gps IFD", 0x8825 }
        };

        private readonly Dictionary<int, object> _dicValues = new Dictionary<int, object>();
        private readonly string _sSeparator;

        public EXIFextractor(ref Bitmap oBitmap, string sSeparator)
        {
            _sSeparator = sSeparator;
            foreach (PropertyItem oItem in oBitmap.PropertyItems)
                _dicValues[oItem.Id] = oValueOf(oItem);
        }

        public object this[string sName]
        {
            get
            {
                int nId;
                object oValue;
                if (_dicTagIds.TryGetValue(sName, out nId) && _dicValues.TryGetValue(nId, out oValue))
                    return oValue;
                return null;
            }
        }

        // ASCII as text, SHORT/LONG as numbers, RATIONAL as "n/d"; several values joined by the separator.
        private object oValueOf(PropertyItem oItem)
        {
            byte[] arrBytes = oItem.Value ?? new byte[0];
            if (oItem.Type == 2)
                return Encoding.ASCII.GetString(arrBytes).TrimEnd('\0');
            List<string> lstParts = new List<string>();
            if (oItem.Type == 3)
                for (int i = 0; i + 1 < arrBytes.Length; i += 2)
                    lstParts.Add(System.BitConverter.ToUInt16(arrBytes, i).ToString());
            else if (oItem.Type == 4)
                for (int i = 0; i + 3 < arrBytes.Length; i += 4)
                    lstParts.Add(System.BitConverter.ToUInt32(arrBytes, i).ToString());
            else if (oItem.Type == 5)
                for (int i = 0; i + 7 < arrBytes.Length; i += 8)
                    lstParts.Add(System.BitConverter.ToUInt32(arrBytes, i) + "/" + System.BitConverter.ToUInt32(arrBytes, i + 4));
            else
                return Encoding.ASCII.GetString(arrBytes).TrimEnd('\0');
            return string.Join(_sSeparator, lstParts);
        }
    }
}
