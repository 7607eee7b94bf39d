/*
 * Helpers that read the USB product id from a PosCommon instance, map that id to a model name and
 * a part number, and check text for a '/' three characters from its end.
 */
using System;
using System.Reflection;
using Microsoft.PointOfService;

namespace IxbeNia
{
  static class Shared
  {
    internal const string _PartNumber = "PartNumber";

    /// <summary>
    /// True only for text of four or more characters whose third character from the end is '/',
    /// such as "1234/56".
    /// </summary>
    internal static bool IsMicrData(string data)
    {
      if (String.IsNullOrEmpty(data))
      {
        return false;
      }
      else if (data.Length < 4)
      {
        return false;
      }

      if (data[data.Length - 3] == '/')
        return true;

      return false;
    }

    /// <summary>
    /// Reads the non-public deviceInfo field by reflection, then its HardwareId, and parses the
    /// four characters after PID_ as hex: PID_2250 gives 0x2250 = 8784.
    /// </summary>
    internal static int GetProductId(PosCommon posCommon)
    {
      var deviceInfo = posCommon.GetType().GetField("deviceInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(posCommon);
      string hardwareId = (string)deviceInfo.GetType().GetProperty("HardwareId").GetValue(deviceInfo, null);
      int offsetPid = hardwareId.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);

      if (offsetPid > 0)
      {
        return int.Parse(hardwareId.Substring(offsetPid + 4, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
      }
      else
      {
        // Also reached when PID_ sits at index zero of the id.
        return -1;
      }
    }

    public static string GetModelName(int productId)
    {
      switch (productId)
      {
        case 2:
          return "USB swipe reader";

        case 8:
          return "MICR Image";

        case 14:
          return "MagnePrint USB swipe reader 21073008";

        case 17:
          return "MagnePrint USB swipe reader 21073016";

        case 8784:
          return "Mini MICR";
      }

      // Unknown ids give an empty name, while GetPartNumber falls back to eight zeros.
      return "";
    }

    public static string GetPartNumber(int productId)
    {
      switch (productId)
      {
        case 2:
          return "21040140";

        case 14:
          return "21073008";

        case 17:
          return "21073016";

        case 8784:
          return "22533003";

        case 8:
          return "22410007";
      }

      return "00000000";
    }

  }
}
