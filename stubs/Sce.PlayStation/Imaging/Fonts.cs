// Stand-in for the PlayStation Mobile SDK: the font enums of Sce.PlayStation.Core.Imaging, with the SDK's values.
using System;

namespace Sce.PlayStation.Core.Imaging
{
    public enum FontAlias : uint
    {
        System = 0
    }

    [Flags]
    public enum FontStyle : uint
    {
        Regular = 0, Bold = 1, Italic = 2
    }
}
