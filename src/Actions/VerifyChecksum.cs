/*
 * Computes the MD5 of a downloaded file and compares it with an expected hex string, showing an
 * error box on mismatch. The check runs synchronously and is returned as an already-completed
 * task.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;

namespace Dalnetix.WinClientInstaller.Actions;

internal class VerifyChecksum(InstallationModel model, string filename, string md5)
    : BaseAction(model, Texts.VerifyChecksum, 1)
{
    private readonly string _filename = filename;
    private readonly string _md5 = md5;

    public override Task<bool> Do()
    {
        // Relative names are resolved against the model's temp path.
        string path = Path.IsPathRooted(_filename) ? _filename : Path.Combine(Model.TempPath, _filename);
        string md5String;
        using (var md5 = MD5.Create())
        {
            using (var stream = File.OpenRead(path))
            {
                // BitConverter produces "9E-10-…"; stripping the dashes leaves 32 uppercase hex
                // characters, and the case-insensitive comparison below also accepts lowercase
                // expected values.
                md5String = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
            }
        }

        var result = md5String.Equals(_md5, StringComparison.InvariantCultureIgnoreCase);
        if (!result)
        {
            MessageBox.Show(string.Format(Texts.ChecksumFailed, Path.GetFileName(_filename)),
                Texts.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return Task.FromResult(result);
    }
}
