# Installs or updates the Obremex till from the package this script sits in (a zipped build, with this file in its
# tools folder): puts the files in place, lets the local Users group change the data folder, and starts the till.
# Run it elevated. -Quiet (the till's updater uses it) asks nothing.
param([switch]$Quiet, [string]$Target = (Join-Path $env:ProgramFiles 'Obremex'))
$ErrorActionPreference = 'Stop'
$source = Split-Path $PSScriptRoot -Parent
$data = if ($env:OBREMEX_DATA) { $env:OBREMEX_DATA } else { Join-Path $env:ProgramData 'Obremex' }
try {
    if (-not $Quiet) { Write-Host "Installing the Obremex till into $Target" -ForegroundColor Cyan }
    # The updater closes the till as it starts this; its files can be replaced once it is gone.
    Get-Process -Name 'Obremex.Pos' -ErrorAction SilentlyContinue | ForEach-Object { $_.WaitForExit(60000) | Out-Null }
    New-Item -ItemType Directory -Force -Path $Target, $data | Out-Null
    Copy-Item -Path (Join-Path $source '*') -Destination $Target -Recurse -Force
    # S-1-5-32-545 is the local Users group in every Windows language; (OI)(CI) passes the right on to new files.
    & icacls.exe $data /grant '*S-1-5-32-545:(OI)(CI)M' /T /Q | Out-Null
    # Started through Explorer so the till runs as the signed-in user, not as administrator.
    Start-Process -FilePath 'explorer.exe' -ArgumentList "`"$(Join-Path $Target 'Obremex.Pos.exe')`""
    if (-not $Quiet) { Write-Host 'Done - the till is starting.' -ForegroundColor Green; Read-Host 'Press Enter to close' }
} catch {
    Write-Host ('Not installed: ' + $_.Exception.Message) -ForegroundColor Red
    if (-not $Quiet) { Read-Host 'Press Enter to close' }
    exit 1
}
