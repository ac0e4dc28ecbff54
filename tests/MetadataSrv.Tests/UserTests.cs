/*
 * Tests client registration and access rules over IMetadataSrv2. It covers registering, switching
 * and revoking a client id, as seen in the server log and in later calls, and credentials sent
 * encrypted. It also covers Deny rules set on a bin for one user or for Everyone.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxmeZo.MetadataAdmin;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataSrv.Tests
{
    [Collection("service")]
    public class UserTests
    {
        private readonly ServiceFixture _service;
        private readonly IMetadataSrv2 _srv;

        public UserTests(ServiceFixture service)
        {
            _service = service;
            _srv = service.Client<IMetadataSrv2>();
        }

        [Fact]
        public void RegisterSwitchAndRevoke()
        {
            // Registered as DOM\ann, though the log names her as 'ann'.
            string clientId = _service.Register(@"DOM\ann");
            // A call that succeeds shows the id is registered, even though the asset itself does
            // not exist.
            Assert.False(_srv.AssetExists(clientId, @"V:\media\default\none"));
            // Registering the same id again under another name switches its user rather than
            // adding a second client.
            _srv.RegisterClientEx("client-machine", "bob", "pw", "DOM", false, clientId);
            string log = File.ReadAllText("/tmp/mseries/single/MetadataSrv.log");
            // The log shows only the first four characters of the id, followed by '...'.
            Assert.Contains(string.Format("Registering 'ann' from machine 'client-machine' id='{0}...'", clientId.Substring(0, 4)), log);
            Assert.Contains(string.Format("Switching user 'ann' to 'bob' from machine 'client-machine' id='{0}...'", clientId.Substring(0, 4)), log);

            _srv.RevokeClient(clientId);
            // After RevokeClient, the id fails as unregistered.
            MetadataException e = Assert.Throws<MetadataException>(() => _srv.AssetExists(clientId, @"V:\media\default\none"));
            Assert.Equal(DBException.NotRegistered, e.ErrorCode);
        }

        [Fact]
        public void EncryptedCredentialsAreDecrypted()
        {
            // Protects with DPAPI at machine scope, then Base64-encodes. With the true argument to
            // RegisterClientEx, the log shows the decrypted name.
            Func<string, string> protect = text => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine));
            string clientId = Guid.NewGuid().ToString();
            _srv.RegisterClientEx("client-machine", protect("carl"), protect("secret"), "DOM", true, clientId);
            Assert.Contains(string.Format("Registering 'carl' from machine 'client-machine' id='{0}...'", clientId.Substring(0, 4)), File.ReadAllText("/tmp/mseries/single/MetadataSrv.log"));
        }

        [Fact]
        public void RulesAreStoredAndReadBack()
        {
            string folder;
            string bin = ServiceFixture.NewBin(out folder);
            string clientId = _service.Register("ann");
            _srv.CreateBin(clientId, bin);
            // A new bin has no rules and returns an empty string.
            Assert.Equal("", _srv.GetAccessRules(clientId, bin));

            string rules = "<AccessRules><Rule Identity=\"DOM\\carl\" Permission=\"Read\" Access=\"Deny\"/></AccessRules>";
            _srv.SetAccessRules(clientId, bin, rules);
            // Rules come back as the same string that was set.
            Assert.Equal(rules, _srv.GetAccessRules(clientId, bin));
        }

        [Fact]
        public void DenyForTheUserOrForEveryone()
        {
            string folder;
            string bin = ServiceFixture.NewBin(out folder);
            string ann = _service.Register(@"DOM\ann");
            string bob = _service.Register("bob");
            _srv.CreateBin(ann, bin);
            Assert.True(_srv.VerifyPermission(ann, bin, Permissions.Read));

            // The rule names ann by domain and name, matching her registration, so bob is
            // unaffected.
            _srv.SetAccessRules(ann, bin, "<AccessRules><Rule Identity=\"DOM\\ann\" Permission=\"Read\" Access=\"Deny\"/></AccessRules>");
            Assert.False(_srv.VerifyPermission(ann, bin, Permissions.Read));
            Assert.True(_srv.VerifyPermission(bob, bin, Permissions.Read));

            // A Deny for Everyone covers bob as well.
            _srv.SetAccessRules(ann, bin, "<AccessRules><Rule Identity=\"Everyone\" Permission=\"Read\" Access=\"Deny\"/></AccessRules>");
            Assert.False(_srv.VerifyPermission(bob, bin, Permissions.Read));
        }
    }
}
