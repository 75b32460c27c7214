/*
 * Gathers hardware and OS readings at construction and later uploads them as one XML document. The
 * constructor fills DirectX data plus memory, OS, processor and sound info from WMI queries. It
 * also adds one entry per logical disk matching the query and one per video controller. writeXml
 * serializes all of these into an in-memory stream, and PostXml sends that stream with the machine
 * id and token as a multipart POST. Any exception while gathering is traced and rethrown, so a
 * constructed object has all of its fields set.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Management;
using System.Xml;
using System.IO;
using System.Net;

namespace QuateRo.SystemInfo
{
  public class SystemInfo
  {
    public SystemInfo()
    {
      try
      {
        DirectX = new DxInfo();
        Memory = new MemoryInfo(new ManagementObjectSearcher("Select * from Win32_PhysicalMemory").Get());
        OS = new OSInfo(new ManagementObjectSearcher("Select * from Win32_OperatingSystem").Get());
        Processor = new ProcessorInfo(new ManagementObjectSearcher("Select * from Win32_Processor").Get());
        Sound = new SoundInfo(new ManagementObjectSearcher("Select * from Win32_SoundDevice").Get());

        DiskCollection = new Collection<DeviceInfo>();
        // A disk or video controller whose entry fails to build is skipped, so these collections
        // can be shorter than the query results.
        ManagementObjectCollection Disks = new ManagementObjectSearcher("Select * from Win32_LogicalDisk where DriveType=3").Get();
        foreach (ManagementObject disk in Disks)
        {
          try { DiskCollection.Add(new DiskInfo(disk)); }
          catch {; }
        }

        VideoDeviceCollection = new Collection<DeviceInfo>();
        ManagementObjectCollection Video = new ManagementObjectSearcher("Select * from Win32_VideoController").Get();
        foreach (ManagementObject video in Video)
        {
          try { VideoDeviceCollection.Add(new VideoInfo(video)); }
          catch {; }
        }
      }
      catch (Exception ex)
      {
        Trace.Error(Trace.Run, ex, "There was a critical error obtaining system information");
        throw;
      }
    }

    DxInfo DirectX;
    MemoryInfo Memory;
    OSInfo OS;
    ProcessorInfo Processor;
    SoundInfo Sound;
    Collection<DeviceInfo> DiskCollection;
    Collection<DeviceInfo> VideoDeviceCollection;

    public class PostProfileInfo
    {
      public Token Token { get; private set; }
      public string MachineId { get; private set; }

      public PostProfileInfo(Profile profile)
      {
        if (profile == null)
          throw new ArgumentNullException("profile");

        this.Token = profile.Token;
        // An offline profile has no queue, and so no server-given machine id: this machine's own
        // id is the one it sent at sign-in.
        this.MachineId = profile.ServerQueue != null ? profile.ServerQueue.PublishParameters.MachineId : RegistryHelpers.MachineId;
      }
    }

    /// <summary>
    /// Elements go in a fixed order: DirectX, then the single devices, then the disk and video
    /// groups. Flush pushes buffered output into Mem before the post. The writer isn't closed,
    /// because closing an XmlTextWriter also closes the underlying stream, which PostXml still
    /// reads. PostDataFileParam rewinds Mem to 0 and takes Mem.Length as the file size.
    /// </summary>
    public void writeXml(PostProfileInfo profile)
    {
      using (MemoryStream Mem = new MemoryStream())
      {
        XmlTextWriter writer = new XmlTextWriter(Mem, Encoding.UTF8);
        writer.Formatting = Formatting.Indented;
        writer.Indentation = 1;
        writer.IndentChar = '\t';

        writer.WriteStartElement("SystemSpecifications");
        writer.WriteStartElement("Devices");

        DirectX.WriteXml(writer);
        Memory.WriteXml("Memory", writer);
        OS.WriteXml("OperatingSystem", writer);
        Processor.WriteXml("Processor", writer);
        Sound.WriteXml("SoundDevice", writer);
        WriteDeviceGroup(writer, DiskCollection, "HardDisk");
        WriteDeviceGroup(writer, VideoDeviceCollection, "VideoCard");

        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.Flush();

        PostXml(Mem, profile);
      }
    }

    /// <summary>
    /// Example: the name HardDisk gives a DeviceGroup named HardDisks, holding each disk as a
    /// Device named HardDisk.
    /// </summary>
    private void WriteDeviceGroup(XmlTextWriter writer, Collection<DeviceInfo> Devices, string name)
    {
      writer.WriteStartElement("DeviceGroup");
      writer.WriteAttributeString("name", name + "s");

      foreach (DeviceInfo device in Devices)
        device.WriteXml(name, writer);

      writer.WriteEndElement();
    }

    /// <summary>
    /// The file part is named after the machine id plus .xml. Every failure leaves this method as a
    /// CodedErrorException: one already of that type is rethrown, and all others are wrapped.
    /// </summary>
    private void PostXml(MemoryStream Mem, PostProfileInfo profile)
    {
      var post = new PostData();
      post.Params.Add(new PostDataFieldParam("machine_id", profile.MachineId));
      post.Params.Add(new PostDataFieldParam("token", profile.Token.Value));
      post.Params.Add(new PostDataFileParam("systemprofile", profile.MachineId + ".xml", Mem, Mem.Length));
      var uri = NetHelpers.GetResourceUri("client/system", TargetServer.SecureStore);

      try
      {
        // Nothing is read from the reply, so it is closed at once.
        post.Post(uri).Close();
      }
      catch (WebException ex)
      {
        // Unauthorized and every other web failure are both wrapped as CodedErrorException; the
        // error response is closed first.
        using (var response = ex.Response as HttpWebResponse)
          if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
            throw new CodedErrorException(ex);
        throw new CodedErrorException(ex);
      }
      catch (CodedErrorException ex)
      {
        throw ex;
      }
      catch (Exception ex)
      {
        throw new CodedErrorException(ex);
      }
    }
  }
}
