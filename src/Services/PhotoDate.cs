/*
 * Reads a file's date-taken value from the Windows shell property store and caches the result per
 * path, including a missing date. TryGet checks the cache under a lock, reads outside it, and
 * stores the result only if Forget did not run in between. Forget bumps a generation counter and
 * drops the cached paths touched by renames.
 */
namespace RenameFine.App.Services;

using RenameFine.Core.Engine;
using System.Runtime.InteropServices;

/// <summary>撮影日時を?????????????????????????????????</summary>
internal static class PhotoDate
{
    private const string PropertyStoreIid = "886d8eeb-8cf2-4446-8d02-cdba1dbdcf99";
    private const int DefaultFlags = 0;
    private const ushort FileTimeType = 64;

    /// <summary>
    /// Counts Forget calls. It is read and written only while the Cache lock is held.
    /// </summary>
    private static int _generation;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct PropertyKey(Guid formatId, int propertyId)
    {
        public Guid FormatId = formatId;
        public int PropertyId = propertyId;
    }

    /// <summary>
    /// The field order follows PROPVARIANT: a type tag, three reserved words, then the value, with
    /// padding to the native size.
    /// </summary>
    private struct PropertyVariant
    {
        public ushort Type;

#pragma warning disable IDE0051, IDE0059, CA1823 // COM の PROPVARIANT と位置を?????????????
        private readonly ushort _reserved1;

        private readonly ushort _reserved2;

        private readonly ushort _reserved3;
        public long Value;

        private readonly nint _padding;
#pragma warning restore

        /// <summary>撮影日時の形を読み取る</summary>
        public readonly DateTime? ToDateTime()
        {
            // Only a value tagged FileTimeType is read as a FILETIME and turned into local time.
            // Any other tag gives null.
            return Type != FileTimeType
                ? null
                : DateTime.FromFileTime(Value);
        }
    }

    [ComImport]
    [Guid(PropertyStoreIid)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyStore
    {
#pragma warning disable IDE0060, IDE0079, CA1032, CS0108, CS0109, CA1063, S4041, S4487 // COM の ?????

        void GetCount(out uint count);

        void GetAt(uint index, out PropertyKey key);

        void GetValue(ref PropertyKey key, out PropertyVariant value);

        void SetValue(ref PropertyKey key, ref PropertyVariant value);

        void Commit();
#pragma warning restore
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetPropertyStoreFromParsingName", PreserveSig = false)]
    private static extern void SHGetPropertyStoreFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string path, nint bindContext, int flags, in Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);

    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(ref PropertyVariant value);

    public static DateTime? TryGet(string path)
    {
        int generation;
        lock (Cache)
        {
            if (Cache.TryGetValue(path, out DateTime? taken))
            {
                return taken;
            }

            // The generation is taken along with the cache lookup, so a Forget during the slow
            // read can be detected afterwards.
            generation = _generation;
        }

        DateTime? read = Read(path);
        lock (Cache)
        {
            // A changed generation means Forget ran during the read. The result may belong to a
            // renamed path, so it is returned without being cached.
            if (generation == _generation)
            {
                Cache.Set(path, read);
            }
        }

        return read;
    }

    /// <summary>名前を変えた行の古い値?????</summary>
    public static void Forget(MovedPaths moved)
    {
        lock (Cache)
        {
            _generation++;
            Cache.Forget(moved);
        }
    }

    private static DateTime? Read(string path)
    {
        IPropertyStore? store = null;
        try
        {
            // PreserveSig is false, so a failing HRESULT surfaces as a COMException and ends in
            // the null result below.
            SHGetPropertyStoreFromParsingName(path, 0, DefaultFlags, PropertyStoreId, out store);
            PropertyKey key = DateTakenKey;
            store.GetValue(ref key, out PropertyVariant value);
            try
            {
                return value.ToDateTime();
            }
            finally
            {
                // PropVariantClear runs after the date has been copied out and before the store is
                // released.
                PropVariantClear(ref value);
            }
        }
        catch (COMException)
        {
            return null;
        }
        catch (Exception exception) when (FileSystemFailure.Is(exception))
        {
            return null;
        }
        finally
        {
            if (store is not null)
            {
                // FinalReleaseComObject releases the store at once instead of waiting for the
                // runtime wrapper to be collected.
                Marshal.FinalReleaseComObject(store);
            }
        }
    }

    private static readonly PropertyKey DateTakenKey = new(new("14b81da1-0135-4d31-96d9-6cbfc9671a99"), 36867);

    private static readonly Guid PropertyStoreId = new(PropertyStoreIid);

    private static readonly PathCache<DateTime?> Cache = new(AppConstants.Loading.MaxCachedPhotoDates);
}
