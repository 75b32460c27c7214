/*
 * Turns WMI management objects into name-to-value dictionaries and writes each dictionary as one
 * Device element of XML. The base class holds the dictionary and serializes it, and each
 * subclass's constructor fills it from the objects it is given, so WriteXml can run only after
 * construction. Each entry becomes a child element named by its key. That element has a type
 * attribute holding the value's runtime type name, and the value itself as text.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace QuateRo.SystemInfo
{
  public abstract class DeviceInfo
  {
    protected Dictionary<string, object> properties;
    public Dictionary<string, object> Properties
    {
      get { return this.properties; }
    }
    /// <summary>
    /// Writes a Device element named DeviceName, with one child per entry in the dictionary's
    /// enumeration order. Every stored value must be non-null, because GetType is called on each
    /// one. The writer is left just past the closing Device tag.
    /// </summary>
    public void WriteXml(string DeviceName, XmlTextWriter writer)
    {
      writer.WriteStartElement("Device");
      writer.WriteAttributeString("name", DeviceName);
      foreach (KeyValuePair<string, object> item in properties)
      {
        writer.WriteStartElement(item.Key);
        writer.WriteAttributeString("type", item.Value.GetType().Name);
        writer.WriteValue(item.Value);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }
  }

  public class DiskInfo : DeviceInfo
  {
    public DiskInfo(System.Management.ManagementObject disk)
    {
      properties = new Dictionary<string, object>();
      // These unboxing casts need each WMI value to be a boxed ulong exactly. A null or
      // differently typed value throws out of the constructor, and SystemInfo then skips that
      // disk.
      properties.Add("Size", (ulong)disk.Properties["Size"].Value);
      properties.Add("FreeSpace", (ulong)disk.Properties["FreeSpace"].Value);
    }
  }

  public class MemoryInfo : DeviceInfo
  {
    public MemoryInfo(System.Management.ManagementObjectCollection memory)
    {
      properties = new Dictionary<string, object>();

      //Get sum of the total capacity of the memory
      ulong Total = 0;
      // Adds up Capacity across the modules, and a module whose value can't be cast adds nothing.
      // With no readable modules the total is 0. Example: two modules of 4294967296 bytes each
      // give 8589934592.
      foreach (System.Management.ManagementObject module in memory)
      {
        try { Total += (ulong)module.Properties["Capacity"].Value; }
        catch (Exception e) {; }
      }

      properties.Add("Capacity", Total);
    }
  }

  public class OSInfo : DeviceInfo
  {
    public OSInfo(System.Management.ManagementObjectCollection os)
    {
      properties = new Dictionary<string,object>();

      // Keys are fixed, so with a second object the first Add throws a duplicate-key exception and
      // the catch drops that object. A failure partway through keeps the keys already added.
      foreach (System.Management.ManagementObject OS in os)
      {
        try
        {
          properties.Add("Caption", (string)OS.Properties["Caption"].Value);
          try
          {
            properties.Add("OSArchitecture", (string)OS.Properties["OSArchitecture"].Value);
          }
          catch (System.Management.ManagementException)
          {
            // for xp
            properties.Add("OSArchitecture", "32-bit");
          }
          properties.Add("OSLanguage", (uint)OS.Properties["OSLanguage"].Value);

          // Major and minor come from Environment.OSVersion of the running process, not from the
          // WMI object, and are stored as int.
          Version vers = Environment.OSVersion.Version;
          properties.Add("MajorVersion", vers.Major);
          properties.Add("MinorVersion", vers.Minor);
        }
        catch (Exception e) {; }
      }
    }
  }

  public class ProcessorInfo : DeviceInfo
  {
    public int NumberOfProcessors { get; private set; }

    public ProcessorInfo(System.Management.ManagementObjectCollection processor)
    {
      properties = new Dictionary<string, object>();
      // The number of objects in the collection, stored before any per-object reading.
      NumberOfProcessors = processor.Count;
      properties.Add("NumberOfProcessors", NumberOfProcessors);

      // Only the first processor's details are kept, because on a second one the first Add hits a
      // duplicate key and the catch skips the rest. The key Manufactuer, not the WMI property name
      // Manufacturer, becomes the XML element name.
      foreach (System.Management.ManagementObject proc in processor)
      {
        try
        {
          properties.Add("DataWidth", (ushort)proc.Properties["DataWidth"].Value);
          properties.Add("NumberOfCores", (uint)proc.Properties["NumberOfCores"].Value);
          properties.Add("NumberOfLogicalProcessors", (uint)proc.Properties["NumberOfLogicalProcessors"].Value);
          properties.Add("MaxClockSpeed", (uint)proc.Properties["MaxClockSpeed"].Value);
          properties.Add("Manufactuer", (string)proc.Properties["Manufacturer"].Value);
          properties.Add("Name", (string)proc.Properties["Name"].Value);

        }
        catch (Exception e) {; }
      }
    }
  }
}
