/*
 * Stores installer preferences in the current user's registry, one value per property, each named
 * after its property through CallerMemberName. Setters skip the write when the value is unchanged
 * and, except for CloudflaredVersion, raise PropertyChanged. The two password properties are kept
 * encoded with Cipher.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using ReactiveUI;

namespace Dalnetix.WinClientInstaller.Services;

public class Settings : ReactiveObject
{
    public const string SqlServer = @".\DALNETIX";

    public static readonly string[] SaPasswords = {"<SA_PASSWORD_1>", "<SA_PASSWORD_2>"};

    private const string RegistryRoot = @"SOFTWARE\D3S\DalnetixInstaller\";
    private readonly RegistryKey _key;

    public Settings()
    {
        // CreateSubKey opens the key or creates it if absent, so later reads and writes have a key
        // to use.
        _key = Registry.CurrentUser.CreateSubKey(RegistryRoot);
    }

    /// <summary>
    /// The cast throws if the stored registry value has a different type from T.
    /// </summary>
    private T GetValue<T>(T defaultValue, [CallerMemberName] string name = null)
        => (T)_key.GetValue(name, defaultValue);

    /// <summary>
    /// Booleans go through SetValue as objects and are stored as the strings True or False, then
    /// parsed back here; a missing value falls back to the default's string form.
    /// </summary>
    private bool GetBoolValue(bool defaultValue, [CallerMemberName] string name = null)
        => Convert.ToBoolean(_key.GetValue(name, defaultValue.ToString()));

    private void SetValue(object value, [CallerMemberName] string name = null)
    {
        // Assigning null deletes the value; passing false means a missing value does not throw.
        if (value == null)
        {
            _key.DeleteValue(name, false);
        }
        else
        {
            _key.SetValue(name, value);
        }
    }

    public bool AdminMode
    {
        get => GetBoolValue(false);
        set
        {
            if (value == AdminMode)
            {
                return;
            }
            SetValue(value);
            this.RaisePropertyChanged();
        }
    }

    public string DbUserPwd
    {
        get
        {
            string value = GetValue(string.Empty);
            // A value that fails to decode is treated as plain text: it is returned unchanged and,
            // if not empty, rewritten in encoded form.
            try
            {
                return Cipher.Decode(value);
            }
            catch
            {
                //Set if older encoding format
                if (!string.IsNullOrEmpty(value))
                {
                    SetValue(Cipher.Encode(value));
                }
                return value;
            }
        }
        set
        {
            // The comparison is against the decoded value, so setting the same password again
            // writes nothing.
            if (value == DbUserPwd)
            {
                return;
            }
            SetValue(Cipher.Encode(value));
            this.RaisePropertyChanged();
        }
    }

    public string DefaultInstallPath
    {
        get => GetValue<string>(null);
        set
        {
            if (value == DefaultInstallPath)
            {
                return;
            }
            SetValue(value);
            this.RaisePropertyChanged();
        }
    }

    public string CloudflaredVersion
    {
        get => GetValue(string.Empty);
        set
        {
            if (value == CloudflaredVersion)
            {
                return;
            }
            // Unlike the other setters, this one raises no change notification.
            SetValue(value);
        }
    }

    /// <summary>
    /// The DNS record listing from which the VPN hosts and their services come.
    /// </summary>
    public string VpnRecordsUrl => GetValue("https://dns.provider.example/records");

    public string BackupSmbPwd
    {
        get => Cipher.Decode(GetValue(string.Empty));
        set
        {
            if (value == BackupSmbPwd)
            {
                return;
            }
            SetValue(Cipher.Encode(value));
            this.RaisePropertyChanged();
        }
    }
}
