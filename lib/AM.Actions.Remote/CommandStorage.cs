using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation.Language;
using AutomationMachine.Data.XmlPersistor;

namespace AM.Actions.Remote
{
    /// <summary>
    /// The scripts that AM runs on its computers. They run in a session on the computer, where $AMDataPath is the
    /// folder of AM's data there (AM's ProgramData folder unless the session names another), which holds
    /// Tracking.json: what AM ran there, by package, action set and action.
    /// </summary>
    public static class CommandStorage
    {
        private const string DataFolder = "if (-not $AMDataPath) { $AMDataPath = Join-Path $env:ProgramData 'Automation Machine' }\n";

        private const string TrackData = @"
$packages = New-Object System.Collections.ArrayList
$trackingFile = Join-Path $AMDataPath 'Tracking.json'
if (Test-Path $trackingFile) {
    foreach ($package in (Get-Content $trackingFile -Raw | ConvertFrom-Json)) {
        $actionSets = New-Object System.Collections.ArrayList
        foreach ($actionSet in $package.ActionSets) {
            $actions = New-Object System.Collections.ArrayList
            foreach ($action in $actionSet.Actions) {
                [void]$actions.Add([pscustomobject]@{ Id = [string]$action.Id; Name = [string]$action.Name; Completed = [string][bool]$action.Completed })
            }
            [void]$actionSets.Add([pscustomobject]@{ Id = [string]$actionSet.Id; Name = [string]$actionSet.Name; Completed = [string][bool]$actionSet.Completed; Actions = $actions })
        }
        [void]$packages.Add([pscustomobject]@{ Id = [string]$package.Id; Name = [string]$package.Name; Category = [string]$package.Category; ActionSets = $actionSets })
    }
}
,$packages
";

        // {0}: the packages to forget, {1}: the actions to forget (their action sets are then no longer completed).
        private const string ResetTrackData = @"
$packageIds = @({0})
$actionIds = @({1})
$trackingFile = Join-Path $AMDataPath 'Tracking.json'
if (Test-Path $trackingFile) {{
    $packages = @(Get-Content $trackingFile -Raw | ConvertFrom-Json | Where-Object {{ $packageIds -notcontains $_.Id }})
    foreach ($actionSet in $packages.ActionSets) {{
        $actions = @($actionSet.Actions | Where-Object {{ $actionIds -notcontains $_.Id }})
        if ($actions.Count -lt @($actionSet.Actions).Count) {{ $actionSet.Completed = $false }}
        $actionSet.Actions = $actions
    }}
    ConvertTo-Json -InputObject $packages -Depth 5 | Set-Content $trackingFile
}}
";

        public static IReadOnlyDictionary<string, string> Commands { get; } = new Dictionary<string, string>
        {
            ["track-data"] = DataFolder + TrackData,
            ["reset-track-data"] = DataFolder.Replace("{", "{{").Replace("}", "}}") + ResetTrackData
        };

        /// <summary>
        /// Runs the environment's Initialize-AM script from the central share; the computer restarts at its end
        /// unless told not to.
        /// </summary>
        public static string GetInitializeAmCommand(Guid environmentId, bool reboot)
        {
            var script = Path.Combine(EnvironmentXmlRepository.GetEnvironmentFolder(environmentId), "Initialize-AM.ps1");
            return "& '" + CodeGeneration.EscapeSingleQuotedStringContent(script) + "'" + (reboot ? string.Empty : " -NoReboot");
        }
    }
}
