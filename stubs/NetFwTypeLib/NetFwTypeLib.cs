// Stand-in for NetFwTypeLib, the COM library of the Windows Firewall (netfw.tlb, HNetCfg.FwMgr),
// which is not there off Windows (and Mono cannot activate COM classes). It has only the members
// that Form1.NetFwAddPorts calls. The ports it is asked to open are kept, one "name,port,protocol"
// line each, in NetFwOpenPorts.txt beside the program, as the firewall keeps its open ports.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_ { NET_FW_IP_PROTOCOL_TCP = 6, NET_FW_IP_PROTOCOL_UDP = 17 }

    public enum NET_FW_SCOPE_ { NET_FW_SCOPE_ALL = 0, NET_FW_SCOPE_LOCAL_SUBNET = 1 }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort Port);
    }

    public interface INetFwProfile { INetFwOpenPorts GloballyOpenPorts { get; } }

    public interface INetFwPolicy { INetFwProfile CurrentProfile { get; } }

    public interface INetFwMgr { INetFwPolicy LocalPolicy { get; } }

    public class NetFwOpenPort : INetFwOpenPort
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        public NET_FW_SCOPE_ Scope { get; set; }
        public bool Enabled { get; set; }
    }

    public class NetFwMgr : INetFwMgr, INetFwPolicy, INetFwProfile, INetFwOpenPorts
    {
        static readonly string store = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "NetFwOpenPorts.txt");

        public INetFwPolicy LocalPolicy { get { return this; } }
        public INetFwProfile CurrentProfile { get { return this; } }
        public INetFwOpenPorts GloballyOpenPorts { get { return this; } }

        /// <summary>Like the firewall, a port already open for the protocol is replaced.</summary>
        public void Add(INetFwOpenPort Port)
        {
            lock (store)
            {
                List<string> lines = new List<string>();
                foreach (INetFwOpenPort p in this)
                    if (p.Port != Port.Port || p.Protocol != Port.Protocol)
                        lines.Add(p.Name + "," + p.Port + "," + p.Protocol);
                lines.Add(Port.Name + "," + Port.Port + "," + Port.Protocol);
                File.WriteAllLines(store, lines);
            }
        }

        public IEnumerator GetEnumerator()
        {
            List<INetFwOpenPort> ports = new List<INetFwOpenPort>();
            if (File.Exists(store))
                foreach (string line in File.ReadAllLines(store))
                {
                    string[] f = line.Split(',');
                    ports.Add(new NetFwOpenPort { Name = f[0], Port = int.Parse(f[1]), Protocol = (NET_FW_IP_PROTOCOL_)System.Enum.Parse(typeof(NET_FW_IP_PROTOCOL_), f[2]), Enabled = true });
                }
            return ports.GetEnumerator();
        }
    }
}
