/*
 * Converts raw interop structures into the library's worksheet, group and component objects; for a
 * worksheet it also copies native strings into managed ones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Talrotrolp.TerminalApiEx.Charts;
using Talrotrolp.TerminalApiEx.Interop;

namespace Talrotrolp.TerminalApiEx.Interop
{
    [System.Security.SecuritySafeCritical]
    internal class Util
    {
        public static BlpWorksheet CreateWorksheet(Worksheet rawWorksheet)
        {
            var securities = new List<string>();

            // A count of zero or less gives an empty list, never null, so the BlpWorksheet
            // constructor does not ignore it.
            if (rawWorksheet.SecurityCount > 0)
            {
                // Securities points to a native array of SecurityCount string pointers. With a
                // count of 3, three IntPtrs are copied here, and the loop below reads each one as
                // an ANSI string.
                var secArray = new IntPtr[rawWorksheet.SecurityCount];
                Marshal.Copy(rawWorksheet.Securities, secArray, 0, rawWorksheet.SecurityCount);

                for (int i = 0; i < rawWorksheet.SecurityCount; ++i)
                {
                    var security = Marshal.PtrToStringAnsi(secArray[i]);
                    securities.Add(security);
                }
            }

            return new BlpWorksheet(rawWorksheet.Id, rawWorksheet.Name, rawWorksheet.IsActive, securities);
        }

        public static BlpGroup CreateGroup(Group rawGroup)
        {
            return new BlpGroup(rawGroup.Name, rawGroup.Type, rawGroup.Security);
        }

        public static BlpComponent CreateComponent(Component rawComponent)
        {
            // An exact, case-sensitive match picks the chart subclass; any other name, including
            // null, gives a plain BlpComponent.
            if (rawComponent.Name == "BCHART")
                return new BlpChartComponent(rawComponent.Cookie, rawComponent.Acid, rawComponent.Hwnd)
                           {ComponentName = rawComponent.Name};

            return new BlpComponent(rawComponent.Cookie, rawComponent.Acid, rawComponent.Hwnd)
                       {ComponentName = rawComponent.Name};
        }
    }
}
