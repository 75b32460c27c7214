/*
 * Reads the name, maker, product name and status of the first WMI sound device into the device's
 * properties, keeping only the values that are strings.
 */
using System;
using System.Collections.Generic;

namespace QuateRo.SystemInfo
{
  /// <summary>
  /// The first sound device; a machine without one reports nothing.
  /// </summary>
  public class SoundInfo : DeviceInfo
  {
    public SoundInfo(System.Management.ManagementObjectCollection devices)
    {
      properties = new Dictionary<string, object>();

      foreach (System.Management.ManagementObject device in devices)
      {
        foreach (var name in new[] { "Name", "Manufacturer", "ProductName", "Status" })
        {
          var value = device.Properties[name].Value as string;
          if (value != null)
            properties.Add(name, value);
        }
        // Only the first device is read; an empty collection leaves the dictionary empty.
        break;
      }
    }
  }
}
