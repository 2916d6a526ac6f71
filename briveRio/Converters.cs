/*
 * WPF binding converters that turn device data into display text and icons, plus a static
 * text-parsing helper. Every converter here works one way only: each ConvertBack throws
 * NotImplementedException. The multi-value converters expect a fixed number of bound values in a
 * fixed order. When the array is null or a different length, they fall back to an empty string or
 * the default icon. Icons come from the shared Utils.DeviceIcons.DeviceImages list, where entry 0
 * is the fallback and entry 1 is used when the second bound value is true.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using System.Windows.Markup;
using System.ComponentModel;
using System.Globalization;
using melriFen;

namespace briveRio
{
    /// <summary>
    /// Joins a location and a comment into one line of text, taking values[0] as the location and
    /// values[1] as the comment.
    /// </summary>
    public class LocationAndCommentConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string location = string.Empty;
            string comment = string.Empty;
            // Any other number of values, or a non-string entry, is treated as empty rather than
            // rejected.
            if (values != null && values.Length == 2)
            {
                location = values[0] as string ?? string.Empty;
                comment = values[1] as string ?? string.Empty;
            }
            // An empty location still shows a placeholder, so ("", "rack 3") yields "<No Location>
            // / rack 3", while ("Lab", "") yields just "Lab".
            if (string.IsNullOrEmpty(location))
                location = "<No Location>";

            if (!string.IsNullOrEmpty(comment))
                location += " / " + comment;

            return location;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Formats a version number as major.minor in hex: the high byte, a dot, then the low byte
    /// padded to two hex digits.
    /// </summary>
    public class VersionConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object retVal;

            if (null != value)
            {
                try
                {
                    // ChangeType accepts any IConvertible value, such as a UInt16 or a numeric
                    // string. Values that cannot convert, or that overflow int, throw and are
                    // caught below, which yields an empty string.
                    var version = (int)System.Convert.ChangeType(value, typeof(int));
                    // Worked example: 0x0102 (258) gives 258>>8 = 1 and 258&0xFF = 2, so "1.02";
                    // 0x1A0C gives "1A.0C".
                    retVal = string.Format("{0:X}.{1:X2}", (version >> 8), (version & 0xFF));
                }
                catch
                {
                    retVal = string.Empty;
                }
            }
            else
                return string.Empty;

            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Picks a device icon from the shared image list, taking values[0] as the device's CLSID and
    /// values[1] as a bool.
    /// </summary>
    public  class DeviceImageConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null && values.Length == 2)
            {
                // A true second value overrides the CLSID and selects image 1; false, null or a
                // non-bool value falls through.
                if ((values[1] as bool?) == true)
                    return Utils.DeviceIcons.DeviceImages[1];

                var deviceClsid = values[0] as melriFen.talronorDevice.CLSID;
                if (null != deviceClsid)
                {
                    byte imageIndex = deviceClsid.uSoftwareID;
                    // A software ID in 1..Count-1 is shifted up by one, so it never lands on slot
                    // 1. For example, ID 3 with 12 images gives index 4.
                    if (imageIndex < Utils.DeviceIcons.DeviceImages.Count && imageIndex > 0)
                    {
                        imageIndex++;
                    }
                    else
                    {
                        // Reached only when the software ID is 0 or not below the image count. For
                        // hardware ID 0x80, three software IDs map to the fixed slots 9, 10 and
                        // 11; anything else stays 0.
                        imageIndex = 0;
                        if (deviceClsid.uHardwareID == 0x80)
                        {

                            switch (deviceClsid.uSoftwareID)
                            {
                                case 0x10:
                                    imageIndex = 9;
                                    break;
                                case 0x11:
                                    imageIndex = 10;
                                    break;
                                case 0x1B:
                                    imageIndex = 11;
                                    break;
                            }
                        }
                    }

                    // Bounds are checked again because the incremented or fixed index can lie past
                    // the end. For example, ID Count-1 becomes Count and falls back to image 0.
                    if (imageIndex > 0 && imageIndex < Utils.DeviceIcons.DeviceImages.Count)
                        return Utils.DeviceIcons.DeviceImages[imageIndex];
                }
            }

            // The fallback image is used for null or wrong-length values, a missing CLSID, or an
            // index outside the list.
            return Utils.DeviceIcons.DeviceImages[0];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Shows an ID as at least two characters: strings are left-padded with '0', and bytes are
    /// first formatted as uppercase hex. For example, byte 10 gives "0A" and "7" gives "07". Longer
    /// text is not cut, and other types give "".
    /// </summary>
    public class IDConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var stringValue = value as string;
            if (stringValue != null)
            {
                return stringValue.PadLeft(2, '0');
            }

            var byteValue = value as byte?;
            if (byteValue != null)
            {
                return string.Format("{0:X}", byteValue).PadLeft(2, '0');
            }
            
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }

    /// <summary>
    /// Builds the status bar text from values[0] (the discovered count), values[1] (the selected
    /// count) and values[2] (a bool choosing which count to show).
    /// </summary>
    public class StatusBarConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter,CultureInfo culture)
        {
            // When Application.Current is missing or is not App, it returns boolean false rather
            // than a string.
            if (Application.Current == null || Application.Current.GetType() != typeof(App))
                return false;
            if (values != null && values.Length == 3)
            {
                // Only an explicit false shows the discovered count; true, null or a non-bool
                // third value shows the selected count.
                if(values[2] as bool? == false )
                {
                    int? discovered = values[0] as int?;
                    if (discovered != null)
                    {
                        // Counts below 2 use the singular, e.g. 1 gives "1 device discovered" and
                        // 5 gives "5 devices selected". A count that is not an int falls through
                        // to "".
                        string label = (discovered < 2) ? "device" : "devices";
                        return string.Format(@"{0} {1} discovered", discovered, label);
                    }
                }
                else
                {
                    int? selected = values[1] as int?;
                    if (selected != null)
                    {
                        string label = (selected < 2) ? "device" : "devices";
                        return string.Format(@"{0} {1} selected", selected, label);
                    }
                }
            }
            return string.Empty;
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion

    }

    /// <summary>
    /// Shows one named property of a Device as text. The converter parameter carries the property
    /// name, which is looked up through the wrapped device's GetProperty.
    /// </summary>
    public class DevicePropertyConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Device device = value as Device;
            string propertyName = parameter as string;

            // No Device, no parameter or an unknown property name gives "".
            if (device != null && parameter != null)
            {
                talronorProperty prop = device.Data.GetProperty(propertyName);
                if (prop != null)
                {
                    object pValue = prop.GetValue(null);
                    return pValue.ToString();
                }
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter,CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }

    /// <summary>
    /// Static parse helpers that return a caller-chosen default instead of throwing on bad input.
    /// </summary>
    public sealed class StringConverter
    {
        /// <summary>
        /// The invariant culture keeps ToInt's decimal parsing independent of the machine's
        /// regional settings.
        /// </summary>
        private static readonly CultureInfo s_culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Matching ignores case: "TRUE" gives true, and "False" or "0" gives false. Any other
        /// integer is true when nonzero (e.g. "-1" gives true), and null, empty or unparsable text
        /// gives the default.
        /// </summary>
        public static bool ToBool(string value, bool @default = false)
        {
            if (value != null && value.Any())
            {
                value = value.ToLower();
                if (value == "true") return true;
                if (value == "false" || value == "0") return false;

                var intValue = 0;
                if (int.TryParse(value, out intValue)) return (intValue != 0);
            }

            return @default;
        }

        public static int ToInt(string value, int @default = 0, NumberStyles style = NumberStyles.Any)
        {
            var intValue = @default;

            // With AllowHexSpecifier set, a "0x" prefix is removed first, because int.TryParse
            // rejects it. For example, ToInt("0x1F", 0, NumberStyles.HexNumber) gives 31. Without
            // the flag, "0x1F" fails and the default comes back.
            if ((style & NumberStyles.AllowHexSpecifier) != 0)
            {
                if (!int.TryParse(StripPrefix(value), style, CultureInfo.InvariantCulture, out intValue)) return @default;
            }
            else if(!int.TryParse(value, style, s_culture, out intValue)) return @default;

            return intValue;
        }

        /// <summary>
        /// Only the lowercase "0x" form is stripped, so "0X1F" is left whole and fails hex parsing.
        /// Null passes through unchanged.
        /// </summary>
        private static string StripPrefix(string value)
        {
            return (value != null && value.StartsWith("0x")) ? value.Substring(2) : value;
        }
    }
}
