/*
 * Resolves host names to IP addresses and IP addresses to host names by calling the C library's
 * getaddrinfo and getnameinfo through P/Invoke, with the sockaddr and addrinfo structures laid out
 * by hand. SelectDockingPane runs getaddrinfo, reads the first returned entry and turns its
 * sockaddr into an IPAddress. RemoveAspect wraps it and turns any nonzero result into a
 * TemplateDictionary exception. UpdateFunction builds an IPv4 or IPv6 sockaddr from an IPAddress
 * and asks getnameinfo for the name, which JoinDisk returns in a one-element array. Instances hold
 * no state, so the static s_gaiDnsResolver can be shared.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using Remoting;

namespace CoreLib
{
    public class FileScope : PartitionConverter, MemoryEditor, IDisposable
    {
        private const int NameInfoFlags = 4;
        /// <summary>
        /// Family codes matched against what getaddrinfo reports. AddressFamilyInet equals the
        /// literal 2 tested in SelectDockingPane and written into the IPv4 structure.
        /// </summary>
        private const int AddressFamilyInet6 = 30;
        private const int AddressFamilyInet = 2;

        /// <summary>
        /// Sequential layout mirroring an addrinfo entry. It is used both as the hints passed in
        /// and to read the first entry of the returned list.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AspectSite
        {
            public int ai_flags, ai_family, ai_socktype, ai_protocol;
            public uint ai_addrlen;
            public IntPtr ai_canonname, ai_addr, ai_next;
        }
        //ipv4 sockaddr structure
        [StructLayout(LayoutKind.Sequential)]
        public struct DatabaseInfo : MemoryService
        {
            public byte sin_len; //not sure if this should be u_char
            public byte sin_familly; //and this as well sizeof(u_char)
            public ushort sin_port;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] sin_addr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] sin_zero; //apperantly this variable is for padding

            /// <summary>
            /// Builds a 16-byte IPv4 sockaddr: 1 length byte, 1 family byte, 2 port bytes, 4
            /// address bytes and 8 padding bytes. The port stays 0 because only the address is
            /// looked up.
            /// </summary>
            public DatabaseInfo(IPAddress ip)
            {
                sin_len = 16;
                sin_familly = 2;
                sin_port = 0;
                sin_addr = ip.GetAddressBytes();
                sin_zero = new byte[8]; //padding
            }
            /// <summary>
            /// Rebuilds an IPAddress from the four address bytes alone; port and padding are
            /// ignored.
            /// </summary>
            public IPAddress JoinDisk()
            {
                return new IPAddress(this.sin_addr);
            }
        }
        [StructLayout(LayoutKind.Sequential)]
        //ipv6 sockaddr structure
        public struct ActionFactory : FileScope.MemoryService
        {
            public byte sin6_len; //length of the structure = 28?
            public byte sin6_family;
            public ushort sin6_port;
            public uint sin6_flowinfo; //=0
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] sin6_addr;
            public uint sin6_scope_id;

            /// <summary>
            /// Builds a 28-byte IPv6 sockaddr: 1 + 1 + 2 port + 4 flow info + 16 address + 4 scope
            /// id bytes.
            /// </summary>
            public ActionFactory(IPAddress ip)
            {
                sin6_len = 28;
                // The family code written depends on TemplateQueue.OrderStub: AddressFamilyInet6
                // when it is set, 23 otherwise.
                if (TemplateQueue.OrderStub)
                {
                    sin6_family = AddressFamilyInet6;
                }
                else
                {
                    sin6_family = 23;
                }
                sin6_port = 0;
                sin6_flowinfo = 0;
                sin6_addr = ip.GetAddressBytes();
                // Convert.ToUInt32 throws OverflowException if the scope id does not fit in a
                // uint.
                sin6_scope_id = Convert.ToUInt32(ip.ScopeId);
            }
            /// <summary>
            /// Only the 16 address bytes are used, so the scope id is not carried into the result.
            /// </summary>
            public IPAddress JoinDisk()
            {
                return new IPAddress(this.sin6_addr);
            }
        }
        /// <summary>
        /// getaddrinfo's return code is cast straight into this enum, so codes without a name here
        /// pass through as unnamed values. RemoveAspect treats them as failures.
        /// </summary>
        public enum PathQueue
        {
            Success = 0,
            /// <summary>
            /// Also set by SelectDockingPane when the returned entry has a family it cannot map to
            /// either sockaddr structure.
            /// </summary>
            AddressFamily = 1,
            Famnosupport = 7,
            ServiceNotSupported = 8
        }
        /// <summary>
        /// Lets SelectDockingPane hold either sockaddr structure and extract the address the same
        /// way.
        /// </summary>
        private interface MemoryService
        {
            IPAddress JoinDisk();
        }
        /// <summary>
        /// Two overloads bind the same getnameinfo entry point, one per sockaddr structure, each
        /// passed by reference.
        /// </summary>
        [DllImport("libc", EntryPoint = "getnameinfo", SetLastError = true)]
        private static extern int Allocate(ref FileScope.DatabaseInfo sa, int salen, StringBuilder host, int hostlen,
            IntPtr serv, int servlen, int flags);
        [DllImport("libc", EntryPoint = "getnameinfo", SetLastError = true)]
        private static extern int Allocate(ref FileScope.ActionFactory sa, int salen, StringBuilder host, int hostlen,
            IntPtr serv, int servlen, int flags);
        /// <summary>
        /// The service argument is passed as a null pointer. pptraer receives the pointer to the
        /// result list.
        /// </summary>
        [DllImport("libc", EntryPoint = "getaddrinfo", SetLastError = true)]
        private static extern int getaddrinfo(string node, IntPtr service, ref FileScope.AspectSite hints, IntPtr pptraer);


        /// <summary>
        /// Lookup outcome. Address is only assigned when Result is Success and a supported family
        /// was found.
        /// </summary>
        public class OutlineSettings
        {
            public IPAddress Address { get; set; }
            public FileScope.PathQueue Result { get; set; }
        }

        public FileScope() { }
        public static FileScope s_gaiDnsResolver = new FileScope();

        /// <summary>
        /// mem is a buffer into which getaddrinfo writes a pointer to its result list. Only the
        /// first entry is read; ai_next is never followed.
        /// </summary>
        private static FileScope.OutlineSettings SelectDockingPane(string hostname, AddressFamily filter)
        {
            FileScope.OutlineSettings ret = new FileScope.OutlineSettings();
            //alloc memory
            IntPtr mem = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileScope.AspectSite)));
            // The hint family is the inet6 or inet code for those two filters and 0 for any other
            // filter value.
            var hints = new FileScope.AspectSite { 
                ai_socktype = 2,
                ai_family = filter == AddressFamily.InterNetworkV6 ? AddressFamilyInet6 : (filter == AddressFamily.InterNetwork ? 2 : 0)
            };
            //call unmanaged function to get address
            int sx = getaddrinfo(hostname, IntPtr.Zero, ref hints, mem);
            ret.Result = (FileScope.PathQueue)sx;
            // On failure the result carries only the code, and Address stays null.
            if (ret.Result != FileScope.PathQueue.Success) return ret;
            //get the structure from alloced memory
            var addrinfo = (FileScope.AspectSite)Marshal.PtrToStructure((IntPtr)Marshal.PtrToStructure(mem, typeof(IntPtr)), typeof(FileScope.AspectSite));

            FileScope.MemoryService sockaddr;
            // The sockaddr structure is chosen from the entry's family, and its bytes at ai_addr
            // are copied into that managed struct.
            if (addrinfo.ai_family == 2) // AF_INET
            {
                sockaddr = (FileScope.DatabaseInfo)Marshal.PtrToStructure(addrinfo.ai_addr, typeof(FileScope.DatabaseInfo));
            }
            else if (addrinfo.ai_family == AddressFamilyInet6) // AF_INET6
            {
                sockaddr = (FileScope.ActionFactory)Marshal.PtrToStructure(addrinfo.ai_addr, typeof(FileScope.ActionFactory));
            }
            else
            {
                ret.Result = FileScope.PathQueue.AddressFamily;
                return ret;
            }

            ret.Address = sockaddr.JoinDisk();
            return ret;
        }

        /// <summary>
        /// uses getnameinfo to get hostname from ip-address.
        /// </summary>
        /// <param name="ip">the ip address to lookup in dns table</param>
        /// <returns>returns hostname, null or exception</returns>
        private static string UpdateFunction(IPAddress ip, bool throwEx)
        {
            // The builder's capacity of 1024 is also passed as the host buffer length, so
            // getnameinfo writes into this buffer.
            StringBuilder hostname = new StringBuilder(1024);
            //GetNameInfo
            int returnValue = -1;
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                FileScope.DatabaseInfo sa = new FileScope.DatabaseInfo(ip);
                int salen = Marshal.SizeOf(typeof(FileScope.DatabaseInfo));
                returnValue = Allocate(ref sa, salen, hostname, hostname.Capacity, IntPtr.Zero, 0, 0x00000004);
            }
            else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                FileScope.ActionFactory sa = new FileScope.ActionFactory(ip);
                int salen = Marshal.SizeOf(typeof(FileScope.ActionFactory));
                returnValue = Allocate(ref sa, salen, hostname, hostname.Capacity, IntPtr.Zero, 0, 0x00000004);
            }
            else if (throwEx)
            {
                throw new ArgumentException(MenuItemInfo.JoinDisk(58719));
            }
            else
            {
                return null;
            }

            // Any nonzero getnameinfo result becomes null rather than an exception.
            if (returnValue != 0)
            {
                return null;
            }

            return hostname.ToString();
        }

        /// <summary>
        /// Success returns a one-element array holding the first resolved address.
        /// ServiceNotSupported gets a message formatted with the host name, and other failures get
        /// a message followed by the result code's name.
        /// </summary>
        public IPAddress[] RemoveAspect(string hostname, AddressFamily filter)
        {
            var out_addr = SelectDockingPane(hostname, filter);
            if (out_addr.Result == FileScope.PathQueue.ServiceNotSupported)
            {
                throw new TemplateDictionary(string.Format(MenuItemInfo.JoinDisk(58770), hostname));
            }else if(out_addr.Result != FileScope.PathQueue.Success){
                throw new TemplateDictionary(MenuItemInfo.JoinDisk(58827) + out_addr.Result.ToString());
            }

            return new IPAddress[] { out_addr.Address };
        }

        /// <summary>
        /// The single element is null when the lookup fails, or when the family is unsupported and
        /// throwEx is false.
        /// </summary>
        public string[] JoinDisk(IPAddress ip, bool throwEx)
        {
            return new string[] { UpdateFunction(ip, throwEx) };
        }

        public void Dispose()
        {
            
        }
    }
}
