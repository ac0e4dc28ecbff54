/*
 * Starts the service from a named set of settings and runs until SIGINT or SIGTERM. Start copies
 * the settings into a working folder that becomes both the Mono registry and the current
 * directory. It then reads the volume and optional CVFS keys, opens a TCP Remoting channel on port
 * 50000 and publishes one MetadataServer. Main waits for a signal, disposes the server and exits.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// The start: MetadataSrv.exe [settings name], where the name is a folder under settings/ (default "single").
    /// </summary>
    public static class Program
    {
        public const string WorkRoot = "/tmp/mseries";

        public static int Main(string[] args)
        {
            MetadataServer server = Start(args.Length > 0 ? args[0] : "single");
            // Blocks the main thread while Remoting threads serve calls.
            UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            server.Dispose();
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Copies the named settings to a working folder, makes the volume, and serves one MetadataServer
        /// at tcp://{BindTo}:50000/IMetadataSrvAdmin.
        /// </summary>
        public static MetadataServer Start(string name)
        {
            string shipped = AppDomain.CurrentDomain.BaseDirectory;
            string work = Path.Combine(WorkRoot, name);
            // Overwrite is true, so each start resets the registry folder to the shipped settings.
            CopyTree(Path.Combine(shipped, "settings", name), Path.Combine(work, "registry"), true);
            // Must be set before the first Registry access below, or Mono reads its default
            // registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(work, "registry"));
            // LogAccess opens "<app>.log" relative to this folder, so the log ends up in the
            // working folder.
            Environment.CurrentDirectory = work;

            RegistryKey vfs = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MAN\\vfs");
            VolumeInfo volume = new VolumeInfo((string)vfs.GetValue("0"));
            volume.UncPath = (string)vfs.GetValue("0unc");
            // Volume is UncPath when one is set and the key otherwise, so the folder that gets
            // created follows that choice.
            Directory.CreateDirectory(volume.Volume);
            RegistryKey cvfs = Registry.LocalMachine.OpenSubKey("Software\\ADIC\\CentraVision File System\\1");
            if (cvfs != null)
                CopyTree(Path.Combine(shipped, "cvfs"), (string)cvfs.GetValue("CvfsRoot"), false);

            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MetadataSrv");
            Hashtable props = new Hashtable();
            props["port"] = 50000;
            // Binds to loopback unless the MetadataSrv key gives BindTo.
            props["bindTo"] = key == null ? "127.0.0.1" : (string)key.GetValue("BindTo", "127.0.0.1");
            ChannelServices.RegisterChannel(new TcpChannel(props, null, null), false);

            MetadataServer server = new MetadataServer();
            // Publishes this one instance, so every client shares its state.
            RemotingServices.Marshal(server, "IMetadataSrvAdmin");
            LogAccess.LogMsg("MetadataSrv ready on tcp://{0}:50000/IMetadataSrvAdmin", props["bindTo"]);
            return server;
        }

        /// <summary>
        /// Recurses into subfolders first. When overwrite is false, a file that already exists at
        /// the target is left alone.
        /// </summary>
        private static void CopyTree(string from, string to, bool overwrite)
        {
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from))
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)), overwrite);
            foreach (string file in Directory.GetFiles(from))
            {
                string target = Path.Combine(to, Path.GetFileName(file));
                if (overwrite || !File.Exists(target))
                    File.Copy(file, target, true);
            }
        }
    }
}
