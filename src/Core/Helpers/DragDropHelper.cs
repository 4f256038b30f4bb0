/*
 * Reports whether the process runs in the Administrator role, checking once and reusing the answer
 * on every later call.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragDropKeyStates = System.Windows.DragDropKeyStates;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Image = System.Windows.Controls.Image;
using System.Security.Principal;

namespace EmojiTyping.Core.Helpers
{
    public static class DragDropHelper
    {
        /// <summary>
        /// Null until the first check; after that it holds the answer, including a false stored
        /// after a failed check.
        /// </summary>
        private static bool? _isRunningAsAdmin;

        public static bool IsRunningAsAdministrator()
        {
            if (_isRunningAsAdmin.HasValue)
                return _isRunningAsAdmin.Value;

            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    _isRunningAsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                // A failed lookup counts as not elevated and is cached, so it is never retried.
                _isRunningAsAdmin = false;
            }

            return _isRunningAsAdmin.Value;
        }
    }
}
