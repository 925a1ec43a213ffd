/*
 * Lists the two thread handedness choices, each labelled for display by its Description attribute.
 */
using System.ComponentModel;
using CamBam.Util;

namespace ThreadingMOP
{
    [TypeConverterAttribute(typeof(CamBam.Util.EnumWithAttributeTranslateTypeConverter))]
    public enum ThreadHandednessOptions
    {
        [Description("Right Hand")]
        RightHand,
        [Description("Left Hand")]
        LeftHand
    }
}
