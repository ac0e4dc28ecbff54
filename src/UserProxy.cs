/*
 * Holds one registered client's names, id and signed-in Windows identity, and handles access rules
 * for that client. When the credentials are marked encrypted, they are DPAPI-decrypted before
 * sign-in. Access rules are read and written as XML for a checked folder path, and
 * VerifyPermission decides access only from Deny rules in that XML.
 */
using System;
using System.Security.Principal;
using System.Xml;
using IxmeZo.MetadataAdmin;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// A registered client: who it is, its sign-in, and the folder access rules it reads and writes.
    /// </summary>
    public class UserProxy : IDisposable
    {
        private WindowsIdentity _identity;

        public UserProxy(string machine, string name, string password, string domain, bool encrypted, string clientId)
        {
            if (encrypted)
            {
                // Name is decrypted too, so the Name kept below and matched in VerifyPermission is
                // the plain one.
                name = SecurityLib.Crypto.DecryptData(name);
                password = SecurityLib.Crypto.DecryptData(password);
            }
            Machine = machine;
            Name = name;
            Domain = domain;
            ClientId = clientId;
            _identity = WindowsLogon.LogonUser(name, domain, password);
        }

        public string ClientId { get; private set; }
        public string Machine { get; private set; }
        public string Name { get; private set; }
        public string Domain { get; private set; }

        public IDisposable Impersonate()
        {
            return _identity.Impersonate();
        }

        public string GetAccessRules(string path)
        {
            // path is passed by ref, so the rules are read for the path as ValidatePath leaves it.
            AssetWriteFilter.ValidatePath(ref path);
            return FolderAccessRules.Read(path);
        }

        public void SetAccessRules(string path, string xml)
        {
            AssetWriteFilter.ValidatePath(ref path);
            FolderAccessRules.Write(path, xml);
        }

        /// <summary>
        /// False where a rule denies the permission to this user (name or domain\name) or to Everyone.
        /// </summary>
        public bool VerifyPermission(string path, Permissions permission)
        {
            string xml = GetAccessRules(path);
            // A folder with no rules grants everything.
            if (xml.Length == 0)
                return true;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Only Rule elements directly under an AccessRules root count, and Allow rules never
            // change the result.
            foreach (XmlElement rule in doc.SelectNodes("AccessRules/Rule"))
            {
                string identity = rule.GetAttribute("Identity");
                // Identity matches case-insensitively against Everyone, the bare name or
                // domain\name. For example, Name "ann" in Domain "dom" matches "DOM\Ann".
                bool forUser = identity.Equals("Everyone", StringComparison.OrdinalIgnoreCase)
                    || identity.Equals(Name, StringComparison.OrdinalIgnoreCase)
                    || identity.Equals(Domain + "\\" + Name, StringComparison.OrdinalIgnoreCase);
                // Access and Permission are compared case-sensitively, so only Access="Deny" with
                // Permission="Read" refuses Permissions.Read.
                if (forUser && rule.GetAttribute("Access") == "Deny" && rule.GetAttribute("Permission") == permission.ToString())
                    return false;
            }
            return true;
        }

        public void Dispose()
        {
            _identity.Dispose();
        }
    }
}
