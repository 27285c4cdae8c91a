/*
 * Ends the program when the model has no bundle id, after telling the user the client database was
 * not found.
 */
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using System.Windows;

namespace Dalnetix.WinClientInstaller.Actions
{
    internal class LoadSingleClient : BaseAction
    {
        public LoadSingleClient(InstallationModel model) : base(model, Texts.LoadSingleClient, 1)
        {
        }
        public override Task<bool> Do()
        {
            if (string.IsNullOrEmpty(Model.BundleId))
            {
                MessageBox.Show(string.Format(Texts.ErrClientDatabaseNotFound, Model.DbName), Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                // The process stops here, so true is returned only when a bundle id exists.
                Environment.Exit(0);
            }
            return Task.FromResult(true);
        }
    }
}
