// The Windows Filtering Platform (fwpuclnt.dll) behind the per-program kill switch: filters in a
// sublayer of Gardarex's own, keyed by fixed GUIDs, replaced in one transaction.
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ServiceLib;

/// <summary>
/// Per-program filtering in two layers: ParseNetwork turns text into the (address, prefix) values
/// that Condition carries, and Native writes FilterSpecs to the Windows filter engine.
/// </summary>
public static class GardarexFirewall
{
    /// <summary>What a condition matches: the program (by file name), the loopback flag, or the local address.</summary>
    public enum Field { AppNameSuffix, LoopbackFlag, LocalAddress }

    /// <summary>The ALE layers a filter sits on: outgoing connections and accepted ones, IPv4 and IPv6.</summary>
    public enum Layer { ConnectV4, ConnectV6, AcceptV4, AcceptV6 }

    /// <param name="Value">a program file name, <c>1u</c> for the loopback flag, or <c>(IPAddress, int)</c> for a network</param>
    public sealed record Condition(Field Field, object Value);

    /// <summary>One filter: permit or block at <paramref name="Weight"/> (0–15) when every field matches (several values of one field: any).</summary>
    public sealed record FilterSpec(string Name, Layer Layer, int Weight, bool Permit, List<Condition> Conditions, Guid Key);

    /// <summary>"10.0.0.1/30" or "fd00::1/126"; a bare address is a host route. Null when it is not a network.</summary>
    public static (IPAddress Address, int Prefix)? ParseNetwork(string? text)
    {
        // Null or blank text gives no valid parts, so the pattern below returns null; a second
        // slash gives three parts and is rejected too.
        var parts = text?.Trim().Split('/');
        if (parts is not { Length: 1 or 2 } || !IPAddress.TryParse(parts[0], out var address))
        {
            return null;
        }
        // The prefix limit follows the address family: 32 bits for IPv4, 128 otherwise.
        var max = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (parts.Length == 1)
        {
            return (address, max);
        }
        return int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) && prefix <= max
            ? (address, prefix) : null;
    }

    /// <summary>
    /// Everything below calls fwpuclnt.dll and so runs only on Windows. The usual order is Open,
    /// then one or more Replace calls on that handle, then Close.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Native
    {
        /// <summary>The sublayer the per-program filters live in.</summary>
        public static readonly Guid AppsSubLayer = new(System.Security.Cryptography.MD5.HashData("Gardarex app kill switch|sublayer"u8));

        /// <summary>
        /// Codes and flags of the filter engine API, used as their names state. AlreadyExists and
        /// FilterNotFound are the two results Replace treats as harmless.
        /// </summary>
        private const uint RpcAuthnWinNt = 10;
        private const uint SessionDynamic = 1;
        private const uint Persistent = 1;
        private const uint AlreadyExists = 0x80320009;
        private const uint FilterNotFound = 0x80320003;
        private const uint ActionBlock = 0x1001;
        private const uint ActionPermit = 0x1002;
        private const uint MatchEqual = 0;
        private const uint MatchFlagsAllSet = 6;
        private const uint TypeUInt8 = 1;
        private const uint TypeUInt32 = 3;
        private const uint TypeByteBlob = 12;
        private const uint TypeV4Mask = 0x100;
        private const uint TypeV6Mask = 0x101;

        /// <summary>
        /// Keys of the condition fields that Replace fills from Field.AppNameSuffix,
        /// Field.LoopbackFlag and Field.LocalAddress.
        /// </summary>
        private static readonly Guid AppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
        private static readonly Guid Flags = new("632ce23b-5167-435c-86d7-e903684aa80c");
        private static readonly Guid LocalAddress = new("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");

        /// <summary>
        /// Maps each Layer to the engine's layer key; any value other than the first three gets the
        /// fourth key.
        /// </summary>
        private static Guid LayerKey(Layer layer) => layer switch
        {
            Layer.ConnectV4 => new("c38d57d1-05a7-4c33-904f-7fbceee60e82"),
            Layer.ConnectV6 => new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"),
            Layer.AcceptV4 => new("e1cd9fe7-f4b5-4273-96c0-592e487b8650"),
            _ => new("a3b42c97-9f04-4672-b87e-cee9c483257f"),
        };

        /// <summary>
        /// These structs are handed to native code by reference or pointer, so field order and
        /// types must match the native layout exactly. Reordering or dropping a field shifts every
        /// field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DisplayData { public IntPtr Name; public IntPtr Description; }

        [StructLayout(LayoutKind.Sequential)]
        private struct ByteBlob { public uint Size; public IntPtr Data; }

        [StructLayout(LayoutKind.Sequential)]
        private struct Value { public uint Type; public IntPtr Data; }

        [StructLayout(LayoutKind.Sequential)]
        private struct Session
        {
            /// <summary>
            /// Only Flags is ever set, to make the session dynamic; every other field stays zero or
            /// null.
            /// </summary>
            public Guid Key; public DisplayData Display; public uint Flags; public uint TxnWaitTimeout; public uint ProcessId;
            public IntPtr Sid; public IntPtr UserName; public int KernelMode;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SubLayer { public Guid Key; public DisplayData Display; public uint Flags; public IntPtr ProviderKey; public ByteBlob ProviderData; public ushort Weight; }

        [StructLayout(LayoutKind.Sequential)]
        private struct FilterCondition { public Guid Field; public uint Match; public Value Value; }

        [StructLayout(LayoutKind.Sequential)]
        private struct Filter
        {
            public Guid Key; public DisplayData Display; public uint Flags; public IntPtr ProviderKey; public ByteBlob ProviderData;
            /// <summary>
            /// Replace fills only some of these fields; the rest stay zero, and Weight is a typed
            /// Value rather than a plain number.
            /// </summary>
            public Guid Layer; public Guid SubLayer; public Value Weight; public uint ConditionCount; public IntPtr Conditions;
            public uint ActionType; public Guid ActionFilterType; public ulong Context1; public ulong Context2; public IntPtr Reserved;
            public ulong FilterId; public Value EffectiveWeight;
        }

        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmEngineOpen0(string? server, uint authn, IntPtr identity, IntPtr session, out IntPtr engine);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineClose0(IntPtr engine);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionBegin0(IntPtr engine, uint flags);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionCommit0(IntPtr engine);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionAbort0(IntPtr engine);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmSubLayerAdd0(IntPtr engine, ref SubLayer subLayer, IntPtr sd);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterDeleteByKey0(IntPtr engine, ref Guid key);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterAdd0(IntPtr engine, ref Filter filter, IntPtr sd, out ulong id);

        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmGetAppIdFromFileName0(string fileName, out IntPtr appId);

        [DllImport("fwpuclnt.dll")]
        private static extern void FwpmFreeMemory0(ref IntPtr memory);

        /// <summary>A session with the filter engine; a dynamic one takes its filters away when it closes.</summary>
        public static IntPtr Open(bool dynamic)
        {
            // A zero session pointer asks the engine for an ordinary session, so only the dynamic
            // case allocates a Session struct.
            var session = IntPtr.Zero;
            try
            {
                if (dynamic)
                {
                    session = Marshal.AllocHGlobal(Marshal.SizeOf<Session>());
                    Marshal.StructureToPtr(new Session { Flags = SessionDynamic }, session, false);
                }
                // Check throws on any nonzero result, so a failure never returns a handle.
                Check(FwpmEngineOpen0(null, RpcAuthnWinNt, IntPtr.Zero, session, out var engine), "open the filter engine");
                return engine;
            }
            finally
            {
                // The Session struct is only read during the open call, so it is freed whether the
                // open worked or threw.
                if (session != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(session);
                }
            }
        }

        /// <summary>
        /// The result of closing is ignored.
        /// </summary>
        public static void Close(IntPtr engine) => FwpmEngineClose0(engine);

        /// <summary>In one transaction: make sure the sublayer exists, delete the filters of <paramref name="removeKeys"/>, add <paramref name="add"/>.</summary>
        public static void Replace(IntPtr engine, IEnumerable<Guid> removeKeys, List<FilterSpec> add, Guid subLayer, string name, bool persistent)
        {
            // memory holds blocks this code allocates and frees with FreeHGlobal. appIds holds
            // blocks the engine allocates, which must go back through FwpmFreeMemory0.
            var memory = new List<IntPtr>();
            var appIds = new List<IntPtr>();
            // The transaction begins outside the try, so a failed begin throws without an abort
            // call.
            Check(FwpmTransactionBegin0(engine, 0), "begin a transaction");
            try
            {
                var layer = new SubLayer { Key = subLayer, Display = Display(name, memory), Flags = persistent ? Persistent : 0, Weight = 0x100 };
                // An existing sublayer with this key is reused, so repeated calls with the same
                // key do not fail here.
                var added = FwpmSubLayerAdd0(engine, ref layer, IntPtr.Zero);
                if (added != 0 && added != AlreadyExists)
                {
                    Check(added, "add the sublayer");
                }
                foreach (var key in removeKeys)
                {
                    // A foreach variable cannot be passed by ref, so the key is copied first. Keys
                    // with no filter behind them are skipped without error.
                    var k = key;
                    var removed = FwpmFilterDeleteByKey0(engine, ref k);
                    if (removed != 0 && removed != FilterNotFound)
                    {
                        Check(removed, "remove an old filter");
                    }
                }
                // App ids are looked up once per file name, ignoring case, and shared by every
                // spec that names the same program.
                var programs = new Dictionary<string, List<IntPtr>>(StringComparer.OrdinalIgnoreCase);
                foreach (var spec in add)
                {
                    var conditions = new List<FilterCondition>();
                    foreach (var c in spec.Conditions)
                    {
                        if (c.Field == Field.AppNameSuffix)
                        {
                            var file = (string)c.Value;
                            if (!programs.TryGetValue(file, out var ids))
                            {
                                // Paths whose app id cannot be read give null and are dropped by
                                // OfType, so ids can be empty when the program is not found.
                                ids = programs[file] = ProgramPaths(file).Select(p => AppIdOf(p, appIds)).OfType<IntPtr>().ToList();
                            }
                            // Each copy of the program found adds its own condition on the same
                            // field, so the filter matches any one of them.
                            conditions.AddRange(ids.Select(id => new FilterCondition { Field = AppId, Match = MatchEqual, Value = new Value { Type = TypeByteBlob, Data = id } }));
                        }
                        else if (c.Field == Field.LoopbackFlag)
                        {
                            // For a UInt32 value the number itself sits in the Data field rather
                            // than behind a pointer; with 1u the flag must be fully set.
                            conditions.Add(new FilterCondition { Field = Flags, Match = MatchFlagsAllSet, Value = new Value { Type = TypeUInt32, Data = (IntPtr)(long)Convert.ToUInt32(c.Value) } });
                        }
                        else
                        {
                            var (address, prefix) = ((IPAddress, int))c.Value;
                            conditions.Add(new FilterCondition { Field = LocalAddress, Match = MatchEqual, Value = Network(address, prefix, memory) });
                        }
                    }
                    // a filter whose programs are nowhere on this machine would match every program
                    if (!conditions.Any(c => c.Field == AppId))
                    {
                        continue;
                    }
                    // The conditions go into one unmanaged block, one after another at the
                    // struct's size, which is how the engine reads ConditionCount entries from
                    // Conditions.
                    var size = Marshal.SizeOf<FilterCondition>();
                    var array = Alloc(size * conditions.Count, memory);
                    for (var i = 0; i < conditions.Count; i++)
                    {
                        Marshal.StructureToPtr(conditions[i], array + (i * size), false);
                    }
                    // The weight is clamped into 0–15 and stored as UInt8 in the Data field. For
                    // example, a weight of 20 becomes 15.
                    var filter = new Filter
                    {
                        Key = spec.Key,
                        Display = Display(spec.Name, memory),
                        Flags = persistent ? Persistent : 0,
                        Layer = LayerKey(spec.Layer),
                        SubLayer = subLayer,
                        Weight = new Value { Type = TypeUInt8, Data = (IntPtr)Math.Clamp(spec.Weight, 0, 15) },
                        ConditionCount = (uint)conditions.Count,
                        Conditions = array,
                        ActionType = spec.Permit ? ActionPermit : ActionBlock,
                    };
                    // The engine's filter id is discarded; later removal goes by spec.Key through
                    // removeKeys.
                    Check(FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out _), "add a filter");
                }
                // All over an empty set is true, so this also throws when add has specs but none
                // names a program. Throwing here leads to the abort below, so nothing of this call
                // is kept.
                if (add.Count > 0 && programs.Values.All(ids => ids.Count == 0))
                {
                    throw new InvalidOperationException("None of the chosen programs was found on this computer.");
                }
                Check(FwpmTransactionCommit0(engine), "commit the filters");
            }
            catch
            {
                // On any failure the whole transaction is rolled back, so the sublayer, the
                // deletions and the added filters stay as they were before the call.
                FwpmTransactionAbort0(engine);
                throw;
            }
            finally
            {
                // Freeing comes after commit or abort, once the engine no longer reads the display
                // names, condition arrays or app ids.
                memory.ForEach(Marshal.FreeHGlobal);
                for (var i = 0; i < appIds.Count; i++)
                {
                    var id = appIds[i];
                    FwpmFreeMemory0(ref id);
                }
            }
        }

        /// <summary>Where a program of this file name is: running copies, the PATH, and the per-user and machine program folders.</summary>
        private static IEnumerable<string> ProgramPaths(string fileName)
        {
            // One path is found both as a running process and on disk often, so the set keeps each
            // path once, ignoring case.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Process names carry no extension, so "app.exe" is looked up as "app".
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName)))
            {
                using (process)
                {
                    try
                    {
                        if (process.MainModule?.FileName is { } path)
                        {
                            found.Add(path);
                        }
                    }
                    catch
                    {
                        // another user's or a protected process
                    }
                }
            }
            // PATH folders are searched at their top level only (depth 0). The local application
            // data and Program Files folders are searched up to three levels down.
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries).Select(f => (f, 0))
                .Concat(new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ProgramFiles }
                    .Select(s => (Environment.GetFolderPath(s), 3)));
            foreach (var (folder, depth) in folders)
            {
                try
                {
                    // Recursion is turned on only for a depth above zero, and folders that cannot
                    // be read are skipped rather than ending the search.
                    var options = new EnumerationOptions { RecurseSubdirectories = depth > 0, MaxRecursionDepth = depth, IgnoreInaccessible = true };
                    // The file name is used as the search pattern, so it is matched against file
                    // names in each folder.
                    foreach (var path in Directory.EnumerateFiles(folder, fileName, options))
                    {
                        found.Add(path);
                    }
                }
                catch
                {
                    // a folder on the PATH that is not there
                }
            }
            return found;
        }

        private static IntPtr? AppIdOf(string path, List<IntPtr> appIds)
        {
            // A nonzero result means no app id for this path; the caller drops the null.
            if (FwpmGetAppIdFromFileName0(path, out var id) != 0)
            {
                return null;
            }
            // The id is recorded so Replace frees it after the transaction.
            appIds.Add(id);
            return id;
        }

        private static Value Network(IPAddress address, int prefix, List<IntPtr> memory)
        {
            var bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                // Prefix 0 is handled apart because a uint shifted by 32 in C# is shifted by 0 and
                // would give all ones. For example, prefix 30 gives 0xFFFFFFFC.
                var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
                var v4 = Alloc(8, memory);
                Marshal.WriteInt32(v4, (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes));
                Marshal.WriteInt32(v4 + 4, (int)mask);
                return new Value { Type = TypeV4Mask, Data = v4 };
            }
            // The IPv6 value is 17 bytes: the 16 address bytes followed by one byte of prefix
            // length.
            var v6 = Alloc(17, memory);
            Marshal.Copy(bytes, 0, v6, 16);
            Marshal.WriteByte(v6 + 16, (byte)prefix);
            return new Value { Type = TypeV6Mask, Data = v6 };
        }

        private static DisplayData Display(string name, List<IntPtr> memory)
        {
            // Only the name is set; the description stays null.
            var text = Marshal.StringToHGlobalUni(name);
            memory.Add(text);
            return new DisplayData { Name = text };
        }

        private static IntPtr Alloc(int size, List<IntPtr> memory)
        {
            var block = Marshal.AllocHGlobal(size);
            memory.Add(block);
            return block;
        }

        private static void Check(uint result, string what)
        {
            if (result != 0)
            {
                // The result code is shown as eight hex digits, so the engine's error can be read
                // from the message.
                throw new InvalidOperationException($"The Windows firewall could not {what} (0x{result:X8}).");
            }
        }
    }
}
