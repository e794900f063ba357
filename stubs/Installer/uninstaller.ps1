# Stand-in for the installer's uninstaller.ps1, which the runtime starts from Maintenance -> Uninstall
# (DartUninstall.Run: -Mode dartonly|full -GameManaged <Managed> -WaitForExit).
# Waits for the game to exit, undoes the patch with the patcher's own backups (.bak back over the
# patched DLLs), removes the runtime and the sidecar files the patcher copied into Managed/ and
# the DART data folder; full also removes the game folder (the folder holding <game>_Data).
param(
    [ValidateSet('dartonly', 'full')][string]$Mode = 'dartonly',
    [Parameter(Mandatory = $true)][string]$GameManaged,
    [switch]$WaitForExit
)
$ErrorActionPreference = 'Stop'
$GameProcess = 'SpeedRunners 2'

if ($WaitForExit) {
    Write-Host "[uninstaller] waiting for $GameProcess to exit"
    while (Get-Process -Name $GameProcess -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 250 }
}

$managed = (Resolve-Path -LiteralPath $GameManaged).Path
foreach ($dll in 'Assembly-CSharp.dll', 'quantum.code.dll') {
    $target = Join-Path $managed $dll
    $bak = "$target.bak"
    if (Test-Path -LiteralPath $bak) {
        Copy-Item -LiteralPath $bak -Destination $target -Force
        Remove-Item -LiteralPath $bak -Force
        Write-Host "[uninstaller] restored $dll from its backup"
    }
}
foreach ($name in 'Dart.Runtime.dll', 'bot-url.txt', 'bot-url-test.txt', 'installed-version.txt', 'installed-version-test.txt', 'installer-path.txt', 'dart-assets') {
    $p = Join-Path $managed $name
    if (Test-Path -LiteralPath $p) {
        Remove-Item -LiteralPath $p -Recurse -Force
        Write-Host "[uninstaller] removed $name"
    }
}

# The DART data (settings, skins, savestates, stats) in the stand-in game's persistentDataPath.
$dartData = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'SpeedRunners 2/DART'
if (Test-Path -LiteralPath $dartData) {
    Remove-Item -LiteralPath $dartData -Recurse -Force
    Write-Host "[uninstaller] removed $dartData"
}

if ($Mode -eq 'full') {
    # Managed/ sits in <game>_Data/, whose parent is the game folder.
    $data = Split-Path -Parent $managed
    if ((Split-Path -Leaf $managed) -ne 'Managed' -or -not (Split-Path -Leaf $data).EndsWith('_Data')) {
        throw "not a game Managed folder: $managed"
    }
    $game = Split-Path -Parent $data
    # The game may have left this process inside its folder, which then could not be removed.
    Set-Location -LiteralPath $PSScriptRoot
    Remove-Item -LiteralPath $game -Recurse -Force
    Write-Host "[uninstaller] removed the game folder $game"
}
Write-Host "[uninstaller] done ($Mode)"
