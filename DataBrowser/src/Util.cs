/*
 * Returns true when Environment.OSVersion reports a major version below 10, such as 6.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

namespace DataBrowser
{
    internal class Util
    {
        public static bool IsBelowWin10()
        {
            return Environment.OSVersion.Version.Major < 10;
        }
    }
}
