namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// One volume of the shared storage: its key (as clients name it) and how this server reaches it.
    /// </summary>
    public class VolumeInfo
    {
        public VolumeInfo(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
        public string UncPath { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public bool IsRemoteUnc
        {
            get { return !string.IsNullOrEmpty(UncPath); }
        }

        public string Volume
        {
            get { return IsRemoteUnc ? UncPath : Key; }
        }
    }
}
