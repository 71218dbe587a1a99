/*
 * Reads and writes text in clipboard format 13 through direct user32 and kernel32 calls. SetText
 * and GetText are the public entry points, and each hands off to a private Try method. Those
 * methods open the clipboard under the WPF main window's handle. If another process holds the
 * clipboard, they retry up to eight times with an 8 ms pause between attempts.
 */
using System;
using System.Runtime.InteropServices;

namespace App.Composition;

public static class Clipboard2
{
	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool OpenClipboard(IntPtr hWndNewOwner);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool CloseClipboard();

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool EmptyClipboard();

	[DllImport("user32.dll", SetLastError = true)]
	private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern IntPtr GetClipboardData(uint uFormat);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool IsClipboardFormatAvailable(uint format);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr GlobalLock(IntPtr hMem);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool GlobalUnlock(IntPtr hMem);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr GlobalFree(IntPtr hMem);

	/// <summary>
	/// Null or empty input returns false without opening the clipboard, so its current contents
	/// stay as they are.
	/// </summary>
	public static bool SetText(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return false;
		}
		return TrySetText(value);
	}

	/// <summary>
	/// Returns null in two cases: when no text is present, and when the clipboard could not be
	/// opened or locked. Callers cannot tell these apart.
	/// </summary>
	public static string GetText()
	{
		if (!TryGetText(out var text))
		{
			return null;
		}
		return text;
	}

	/// <summary>
	/// Falls back to a zero owner handle when there is no current WPF application, there is no main
	/// window, or the lookup throws.
	/// </summary>
	private static IntPtr GetOwnerHandle()
	{
		try
		{
			var window = System.Windows.Application.Current?.MainWindow;
			return window != null ? new System.Windows.Interop.WindowInteropHelper(window).Handle : IntPtr.Zero;
		}
		catch
		{
			return IntPtr.Zero;
		}
	}

	private static bool TryGetText(out string text)
	{
		text = null;
		// Checking the format before opening the clipboard avoids an open/close cycle. Returning
		// true with null text means success with nothing to read.
		if (!IsClipboardFormatAvailable(13u))
		{
			return true;
		}
		var hWndNewOwner = GetOwnerHandle();
		// Eight attempts with 8 ms sleeps give up after roughly 64 ms of waiting.
		for (var i = 0; i < 8; i++)
		{
			if (OpenClipboard(hWndNewOwner))
			{
				try
				{
					var ptr = GetClipboardData(13u);
					if (ptr == IntPtr.Zero)
					{
						return true;
					}
					var ptr2 = GlobalLock(ptr);
					if (ptr2 == IntPtr.Zero)
					{
						return false;
					}
					try
					{
						text = Marshal.PtrToStringUni(ptr2);
						return true;
					}
					finally
					{
						// The handle belongs to the clipboard, so it is only unlocked here and
						// never freed.
						GlobalUnlock(ptr);
					}
				}
				finally
				{
					CloseClipboard();
				}
			}
			System.Threading.Thread.Sleep(8);
		}
		return false;
	}

	private static bool TrySetText(string value)
	{
		// Allocates two bytes per UTF-16 char plus two for the terminator: "abc" needs 8 bytes,
		// and the zero goes at byte offset 6.
		UIntPtr dwBytes = (UIntPtr)((uint)((value.Length + 1) * 2));
		var hWndNewOwner = GetOwnerHandle();
		for (var i = 0; i < 8; i++)
		{
			if (OpenClipboard(hWndNewOwner))
			{
				var hMem = IntPtr.Zero;
				try
				{
					EmptyClipboard();
					hMem = GlobalAlloc(2u, dwBytes);
					if (hMem == IntPtr.Zero)
					{
						return false;
					}
					var locked = GlobalLock(hMem);
					if (locked == IntPtr.Zero)
					{
						return false;
					}
					try
					{
						Marshal.Copy(value.ToCharArray(), 0, locked, value.Length);
						Marshal.WriteInt16(locked, value.Length * 2, 0);
					}
					finally
					{
						GlobalUnlock(hMem);
					}
					if (SetClipboardData(13u, hMem) != IntPtr.Zero)
					{
						// Clearing hMem stops the finally block from freeing memory the clipboard
						// now owns. On every failure path hMem is still set, so it gets freed.
						hMem = IntPtr.Zero;
						return true;
					}
					return false;
				}
				finally
				{
					if (hMem != IntPtr.Zero)
					{
						GlobalFree(hMem);
					}
					CloseClipboard();
				}
			}
			System.Threading.Thread.Sleep(8);
		}
		return false;
	}
}
