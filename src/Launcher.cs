/*
 * Starts an external program through Process.Start and can then close a parent form. The three
 * shorter LaunchApp overloads each fill in one default and forward to the next, so every call ends
 * in the four-argument version with no form, an empty argument string and a normal window style. A
 * start failure of either caught kind is logged rather than thrown, and the form is closed either
 * way.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;
using System.ComponentModel;
using System.ServiceProcess;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller
{
    public static class Launcher
    {
        public static void LaunchApp(string application)
        {
            LaunchApp(application, (Form)null);
        }

        public static void LaunchApp(string application, Form parentForm)
        {
            LaunchApp(application, String.Empty, parentForm);
        }
  
        public static void LaunchApp(string application, string args, Form parentForm)
        {
            LaunchApp(application, args, parentForm, ProcessWindowStyle.Normal);
        }

        public static void LaunchApp(string application, string args, Form parentForm, ProcessWindowStyle style)
        {
            ProcessStartInfo start = new ProcessStartInfo();            
            start.Arguments = args;
            start.WindowStyle = style;
            start.FileName = application;

            Log.TraceMsg("Launching {0}", application);

            try
            {
                // The returned Process is not kept, so nothing waits for the program or reads its
                // exit code.
                Process.Start(start);
            }
            catch (System.InvalidOperationException e)
            {
                // Only the source and the stack trace are logged, not the exception message; the
                // Win32Exception handler below does the same.
                Log.TraceErr("Failed to launch {0}", application);
                Log.TraceErr(e.Source);
                Log.TraceErr(e.StackTrace);
            }

            catch (System.ComponentModel.Win32Exception e)
            {
                Log.TraceErr("Failed to launch {0}", application);
                Log.TraceErr(e.Source);
                Log.TraceErr(e.StackTrace);
            }
            // This runs after both the success path and either caught failure, so the parent form
            // closes even when the program did not start.
            if (parentForm != null)
            {
                parentForm.Close();
            }
        }
    }
}
