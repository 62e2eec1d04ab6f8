/*
 * Deletes the WinINet URL cache entries whose source URL contains a server's scheme-and-host
 * prefix. cleanIECache walks the cache with FindFirstUrlCacheEntry and FindNextUrlCacheEntry, each
 * call filling one unmanaged buffer, and reads every record through INTERNET_CACHE_ENTRY_INFOA. It
 * deletes matching entries with DeleteUrlCacheEntry and grows the buffer whenever the API reports
 * that it needs more room. The cache group functions are declared alongside these but are not
 * called in this class.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace jaldavia {
    class IECache {
	    /// <summary>
	    /// Compared with Marshal.GetLastWin32Error to detect the end of the enumeration; that value
	    /// is only available because the imports set SetLastError=true.
	    /// </summary>
	    private const int ERROR_NO_MORE_ITEMS = 259;

	    [DllImport("wininet",SetLastError=true,CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	    public static extern IntPtr FindFirstUrlCacheGroup(int dwFlags,int dwFilter,IntPtr lpSearchCondition,int dwSearchCondition,ref long lpGroupId ,IntPtr lpReserved);
	
	    [DllImport("wininet",SetLastError=true,CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	    public static extern bool FindNextUrlCacheGroup(IntPtr hFind,ref long lpGroupId,IntPtr lpReserved);

	    [DllImport("wininet",SetLastError=true,CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	    public static extern bool DeleteUrlCacheGroup(long GroupId,int dwFlags,IntPtr lpReserved);

	    /// <summary>
	    /// Bound to the ANSI entry points, so the URL strings in the returned records are read with
	    /// PtrToStringAnsi.
	    /// </summary>
	    [DllImport("wininet",EntryPoint="FindFirstUrlCacheEntryA",SetLastError=true,CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	    public static extern IntPtr FindFirstUrlCacheEntry([MarshalAs(UnmanagedType.LPTStr)] string lpszUrlSearchPattern, IntPtr lpFirstCacheEntryInfo, ref int lpdwFirstCacheEntryInfoBufferSize);
	
	    [DllImport("wininet",EntryPoint="FindNextUrlCacheEntryA",SetLastError=true,CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	    public static extern bool FindNextUrlCacheEntry(IntPtr hFind, IntPtr lpNextCacheEntryInfo, ref int lpdwNextCacheEntryInfoBufferSize);
	
	    /// <summary>
	    /// Takes the raw URL pointer from the enumeration buffer, so the name is passed to the API
	    /// without being copied into a managed string.
	    /// </summary>
	    [DllImport("wininet",EntryPoint="DeleteUrlCacheEntryA",SetLastError=true,CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	    public static extern bool DeleteUrlCacheEntry(IntPtr lpszUrlName);

	    [DllImport("wininet",SetLastError=true,CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
	    public static extern bool FindCloseUrlCache(IntPtr hEnumHandle);
	
	    /// <summary>
	    /// The explicit offsets step by 4 bytes for every IntPtr field, so this layout matches a
	    /// process with 4-byte pointers; the API can report a buffer size larger than these 80
	    /// bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Explicit, Size=80)]
	    public struct INTERNET_CACHE_ENTRY_INFOA {
		    [FieldOffset(0)]
		    public uint dwStructSize;

		    [FieldOffset(4)]
		    public IntPtr lpszSourceUrlName;

		    [FieldOffset(8)]
		    public IntPtr lpszLocalFileName;

		    [FieldOffset(12)]
		    public uint CacheEntryType;

		    [FieldOffset(16)]
		    public uint dwUseCount;

		    [FieldOffset(20)]
		    public uint dwHitRate;
    #pragma warning disable 1591
		    [FieldOffset(24)]
		    public uint dwSizeLow;

		    [FieldOffset(28)]
		    public uint dwSizeHigh;

		    [FieldOffset(32)]
		    public System.Runtime.InteropServices.ComTypes.FILETIME LastModifiedTime;

		    [FieldOffset(40)]
		    public System.Runtime.InteropServices.ComTypes.FILETIME ExpireTime;

		    [FieldOffset(48)]
		    public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;

		    [FieldOffset(56)]
		    public System.Runtime.InteropServices.ComTypes.FILETIME LastSyncTime;

		    [FieldOffset(64)]
		    public IntPtr lpHeaderInfo;

		    [FieldOffset(68)]
		    public uint dwHeaderInfoSize;

		    [FieldOffset(72)]
		    public IntPtr lpszFileExtension;

		    [FieldOffset(76)]
		    public uint dwReserved;

		    /// <summary>
		    /// Shares offset 76 with dwReserved, so the two fields read the same four bytes.
		    /// </summary>
		    [FieldOffset(76)]
		    public uint dwExemptDelta;
    #pragma warning restore 1591
	    }

	    public static void cleanIECache(string serverUrl) {

		    try {
			    // entrySize is passed by reference to the API, which writes the byte count it
			    // needs into it; bufSize tracks how much is actually allocated.
			    int entrySize = 0;
			    int bufSize = 0;
			    IntPtr buf = IntPtr.Zero;
			    INTERNET_CACHE_ENTRY_INFOA entry;
			    IntPtr enumHndl = IntPtr.Zero;
			    bool rc = false;

			    int i= serverUrl.IndexOf('/',8);
			    if(i!=-1)
				    serverUrl = serverUrl.Substring(0,i);

			    // A first call with no buffer only learns the required size; an empty cache
			    // reports ERROR_NO_MORE_ITEMS, so nothing is allocated.
			    enumHndl = FindFirstUrlCacheEntry(null, IntPtr.Zero, ref entrySize);
			    if(enumHndl == IntPtr.Zero && Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS){	
				    return;
			    }

			    bufSize = entrySize;
			    buf = Marshal.AllocHGlobal(bufSize);

			    // The second call, with a buffer of the reported size, fetches the first record
			    // and opens the handle used by FindNextUrlCacheEntry.
			    enumHndl = FindFirstUrlCacheEntry(null, buf, ref entrySize);

			    while(true) {
				    entry = (INTERNET_CACHE_ENTRY_INFOA)Marshal.PtrToStructure(buf, typeof(INTERNET_CACHE_ENTRY_INFOA));
				    // Restored before each API call because a failing call overwrites entrySize
				    // with the size it needs, which the growth branch below compares against
				    // bufSize.
				    entrySize = bufSize;
				    string url = Marshal.PtrToStringAnsi(entry.lpszSourceUrlName);					
				    // A plain, case-sensitive substring test, so a match can occur anywhere in the
				    // cached URL.
				    if(url.Contains(serverUrl)) {
					    if(jaldavia.DEBUG_MODE)
						    MessageBox.Show("Deleting history: " + url);
					    // When the delete succeeds, no next entry is fetched and the loop goes
					    // round again with the buffer unchanged.
					    rc = DeleteUrlCacheEntry(entry.lpszSourceUrlName);
					    if (rc == false)
						    rc = FindNextUrlCacheEntry(enumHndl, buf, ref entrySize);
				    }
				    else {
					    rc = FindNextUrlCacheEntry(enumHndl, buf, ref entrySize);
				    }
				    if(!rc && Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS) {
					    if(jaldavia.DEBUG_MODE)
						     MessageBox.Show("Deleting history finished.");
					    break;
				    }
				    if (!rc) {
					    // A needed size larger than the allocation means the record did not fit,
					    // so the buffer is grown and the same fetch is retried; the retry's result
					    // is not checked before the next pass reads the buffer.
					    if (entrySize > bufSize) {
						    bufSize = entrySize; // Update buffer size
						    buf = Marshal.ReAllocHGlobal(buf, (IntPtr)bufSize);
						    rc = FindNextUrlCacheEntry(enumHndl, buf, ref entrySize);
					    }
					    else {
						    break; // any other error ends the enumeration
					    }
				    }
			    }

			    // Reached after any break from the loop; it releases the enumeration handle and
			    // the buffer.
			    FindCloseUrlCache(enumHndl);
			    Marshal.FreeHGlobal(buf);
		    }
		    catch(Exception e) {
			    if (jaldavia.DEBUG_MODE)
				    MessageBox.Show(e.ToString());
		    }
	    }
    }
}
