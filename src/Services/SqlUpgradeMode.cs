/*
 * Outcomes of checking an existing SQL Server instance: nothing to do, fresh install, major
 * upgrade, patch, or service stopped.
 */
using System.Windows;
using Dalnetix.WinClientInstaller.Models;
using Dalnetix.WinClientInstaller.Resources;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Serilog;

namespace Dalnetix.WinClientInstaller.Services;

public enum SqlUpgradeMode
{
    None,
    Install,
    MajorUpgrade,
    Patch,
    ServiceNotRunning
}
