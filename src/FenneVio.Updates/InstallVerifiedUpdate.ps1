# Installs a downloaded FENNEVIO update after the app has exited, then starts the app again.
# $Installer, $Size, $Sha256, $ParentId, $ParentStartTicks, $Ready and $AppExe are set by UpdateInstallHandoff.
$ErrorActionPreference = 'Stop'
# The app writes this text once it has agreed to shut down; without it nothing is installed.
$deadline = [DateTime]::UtcNow.AddMinutes(10)
while ((Get-Content -LiteralPath $Ready -Raw -ErrorAction SilentlyContinue) -cne 'SELTENIA_SHUTDOWN_CONFIRMED') {
    if ([DateTime]::UtcNow -gt $deadline) { exit 1 }
    Start-Sleep -Milliseconds 200
}
# The id may have been reused, so only a process with the same start time is waited for.
$parent = Get-Process -Id $ParentId -ErrorAction SilentlyContinue
if ($parent -and $parent.StartTime.ToUniversalTime().Ticks -eq $ParentStartTicks -and -not $parent.WaitForExit(600000)) { exit 1 }
try {
    # Read sharing only: the installer cannot change between this check and its run.
    $stream = [IO.File]::Open($Installer, 'Open', 'Read', 'Read')
    try {
        $hash = [BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash($stream)).Replace('-', '')
        if ($stream.Length -eq $Size -and $hash -eq $Sha256) { Start-Process -FilePath $Installer -Wait }
    }
    finally { $stream.Dispose() }
}
finally {
    # The app comes back whether or not the installer ran.
    Start-Process -FilePath $AppExe
}
