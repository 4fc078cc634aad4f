/*
 * Lists file-extension categories with fixed values from 1 to 10, plus the smart and turbo CPU
 * modes.
 */
namespace Dalvonia.DataXMlHandler
{
    public enum FilesExtensionsTypes
    {
        OfficeFiles = 1,
        FinancialFiles = 2,
        Photoes = 3,
        Music = 4,
        Videos = 5,
        Misc = 6,
        Custom = 7,
        RAWImage = 8,
        GenerateThumbs = 9,
        NotSet = 10
    }
}

namespace Dalvonia.CommonTypes
{
    public enum eunmCPUMode
    {
        SmartMode,
        TurboMode
    }
}
