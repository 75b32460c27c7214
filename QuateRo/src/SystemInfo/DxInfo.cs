/*
 * Reads DirectX version values and display resolutions from a Diagnostics tree of Group objects,
 * then writes them as XML. The constructor copies what it needs into a dictionary and a list of
 * Display structs. The using block then disposes the tree, so WriteXml works only from these
 * copies. If Diagnostics throws InvalidOperationException, both stay empty, and WriteXml still
 * writes an empty Device and an empty DeviceGroup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace QuateRo.SystemInfo
{
  public class DxInfo
  {
    public struct Display
    {
      public uint Width;
      public uint Height;
    }

    private Collection<Display> Displays;
    private Dictionary<string, object> properties;

    public DxInfo()
    {
      properties = new Dictionary<string, object>();
      Displays = new Collection<Display>();

      Diagnostics info;
      try
      {
        info = new Diagnostics(true);
      }
      catch (InvalidOperationException)
      {
        // Leaves properties and Displays empty but non-null, which WriteXml relies on.
        return;
      }
      using (info)
      {
        // basic DX info
        try
        {
          // Each version value is read on its own, so a value of another type drops only its own
          // key. Other exceptions, such as KeyNotFoundException for a missing subgroup or
          // property, leave the constructor.
          properties.Add("MajorVersion", (uint)info.RootGroup.Subgroups["DxDiag_SystemInfo"].Properties["dwDirectXVersionMajor"]);
        }
        catch (InvalidCastException) { }
        try
        {
          properties.Add("MinorVersion", (uint)info.RootGroup.Subgroups["DxDiag_SystemInfo"].Properties["dwDirectXVersionMinor"]);
        }
        catch (InvalidCastException) { }
        try
        {
          properties.Add("InstalledVersion", (string)info.RootGroup.Subgroups["DxDiag_SystemInfo"].Properties["szDirectXVersionLongEnglish"]);
        }
        catch (InvalidCastException) { }

        try
        {
          // Each child of DxDiag_DisplayDevices is taken as one display. A failure reading or
          // casting one display's size skips only that display.
          foreach (Group display in info.RootGroup.Subgroups["DxDiag_DisplayDevices"].Subgroups)
          {
            // temp is fully assigned, and added, only when both casts succeed.
            Display temp;
            try
            {
              temp.Width = (uint)display.Properties["dwWidth"];
              temp.Height = (uint)display.Properties["dwHeight"];
              Displays.Add(temp);
            }
            catch { }
          }
        }
        catch (InvalidCastException) { }
      }
    }

    /// <summary>
    /// Writes the version entries as a Device named DirectXVersion, then a Displays group with one
    /// Device per stored resolution. Example: one 1920x1080 display gives a Display device with
    /// Width 1920 and Height 1080, both typed UInt32.
    /// </summary>
    public void WriteXml(XmlTextWriter writer)
    {
      writer.WriteStartElement("Device");
      writer.WriteAttributeString("name", "DirectXVersion");
      foreach (KeyValuePair<string, object> item in properties)
      {
        writer.WriteStartElement(item.Key);
        writer.WriteAttributeString("type", item.Value.GetType().Name);
        writer.WriteValue(item.Value);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      writer.WriteStartElement("DeviceGroup");
      writer.WriteAttributeString("name", "Displays");

      foreach (Display display in Displays)
      {
        writer.WriteStartElement("Device");
        writer.WriteAttributeString("name", "Display");
        writer.WriteStartElement("Width");
        writer.WriteAttributeString("type", display.Width.GetType().Name);
        writer.WriteValue(display.Width);
        writer.WriteEndElement();
        writer.WriteStartElement("Height");
        writer.WriteAttributeString("type", display.Height.GetType().Name);
        writer.WriteValue(display.Height);
        writer.WriteEndElement();
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }
  }
}
