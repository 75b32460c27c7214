using System;
using System.Collections.Generic;

namespace QuateRo.SystemInfo
{
  /// <summary>
  /// One video controller; values it doesn't report are left out.
  /// </summary>
  public class VideoInfo : DeviceInfo
  {
    public VideoInfo(System.Management.ManagementObject video)
    {
      properties = new Dictionary<string, object>();
      foreach (var name in new[] { "Name", "AdapterRAM", "DriverVersion", "VideoProcessor", "CurrentHorizontalResolution", "CurrentVerticalResolution", "CurrentRefreshRate" })
      {
        var value = video.Properties[name].Value;
        if (value != null)
          properties.Add(name, value);
      }
    }
  }
}
