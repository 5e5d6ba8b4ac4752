// Stand-in for the terminal program's native library (a host program that cannot be had): the
// structs and callback delegates its calls pass. See README.md, "Terminal stand-in".
using System;
using System.Runtime.InteropServices;

namespace Talrotrolp.TerminalApiEx.Interop
{
    /// <summary>
    /// Completes a call: returnCode 0 with a pointer to the result struct (or zero), else non-zero
    /// with a pointer to an ANSI error string. The pointer is valid only during the call.
    /// </summary>
    public delegate void CompleteFunc(int returnCode, IntPtr result);

    public delegate void GroupEventHandler(GroupEventData eventArgs);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct GroupEventData
    {
        /// <summary>Points at one Group.</summary>
        public IntPtr Group;
        public string Cookie;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Connection
    {
        public IntPtr Ptr;
    }

    /// <summary>
    /// State: -1 unknown, 0 not running, 1 running, 2 running elevated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TerminalState
    {
        public int State;
    }

    /// <summary>
    /// State: -1 unknown, 0 not logged in, 1 logged in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UserState
    {
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Component
    {
        public string Name;
        public string Cookie;
        public int Acid;
        public IntPtr Hwnd;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ComponentTypes
    {
        public int Count;
        /// <summary>Points at Count pointers to ANSI strings.</summary>
        public IntPtr Types;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Group
    {
        public string Name;
        public string Type;
        public string Security;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GroupList
    {
        public int Count;
        /// <summary>Points at Count Group structs back to back.</summary>
        public IntPtr Groups;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Worksheet
    {
        public string Id;
        public string Name;
        public bool IsActive;
        public int SecurityCount;
        /// <summary>Points at SecurityCount pointers to ANSI strings.</summary>
        public IntPtr Securities;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WorksheetList
    {
        public int Count;
        /// <summary>Points at Count Worksheet structs back to back.</summary>
        public IntPtr Worksheets;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct PropertyList
    {
        /// <summary>The properties as serialized by BlpPropertyBagConverter.</summary>
        public string Properties;
    }
}
