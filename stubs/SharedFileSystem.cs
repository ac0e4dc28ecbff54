// Stand-in for the shared file system's servers (SNFS: the active FSS, each server's FSM, failing over),
// which this machine lacks. Their state is kept as 'name=value' lines in {CvfsRoot}\config\fss.state,
// which both servers of a pair read: 'ActiveFss=<address>' and 'Fsm.<address>=running|stopped'.
using System.Collections.Generic;
using System.IO;

namespace IxmeZo.Mseries.MetadataSrv
{
    public class SharedFileSystem
    {
        private static object _lock = new object();
        private string _stateFile;

        public SharedFileSystem(string cvfsRoot)
        {
            _stateFile = cvfsRoot + "\\config\\fss.state";
        }

        public string ActiveFss
        {
            get { return Read("ActiveFss"); }
        }

        public bool IsFsmRunning(string server)
        {
            return Read("Fsm." + server) != "stopped";
        }

        /// <summary>
        /// Fails the FSS over to the server given.
        /// </summary>
        public void FailOver(string server)
        {
            lock (_lock)
            {
                Dictionary<string, string> state = ReadAll();
                state["ActiveFss"] = server;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> item in state)
                    lines.Add(item.Key + "=" + item.Value);
                File.WriteAllLines(_stateFile, lines.ToArray());
            }
        }

        private string Read(string name)
        {
            lock (_lock)
            {
                string value;
                return ReadAll().TryGetValue(name, out value) ? value : string.Empty;
            }
        }

        private Dictionary<string, string> ReadAll()
        {
            Dictionary<string, string> state = new Dictionary<string, string>();
            foreach (string line in File.Exists(_stateFile) ? File.ReadAllLines(_stateFile) : new string[0])
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                    state[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return state;
        }
    }
}
