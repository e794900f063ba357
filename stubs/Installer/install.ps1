# Stand-in for the installer's install step (installer.bat in a DART folder). It lays out an
# installer folder the way the runtime expects it: the patcher (DART) with Dart.Runtime.dll and
# dart-assets/ beside it, this folder's scripts (update.ps1, uninstaller.ps1, png2bin.ps1,
# model2bin.ps1) and installer-path.txt naming the folder. The patcher copies installer-path.txt
# from beside its exe into Managed/, where DartInstallLocator, DartUpdatePopup and DartLogGrab read
# it. Then it runs the patcher on the game.
#   install.ps1 -GameManaged <game>/SpeedRunners 2_Data/Managed [-InstallerDir <dir>] [-Version <v>]
# The patcher and runtime come from the newest build in the repository that holds this script.
param(
    [Parameter(Mandatory = $true)][string]$GameManaged,
    [string]$InstallerDir,
    [string]$Version
)
$ErrorActionPreference = 'Stop'
. (Join-Path $PSScriptRoot 'payload.ps1')

$repo = Find-Repo $PSScriptRoot
if (-not $InstallerDir) { $InstallerDir = Join-Path $repo 'out/installer' }
New-Item -ItemType Directory -Force -Path $InstallerDir | Out-Null
$InstallerDir = (Resolve-Path -LiteralPath $InstallerDir).Path

Copy-Build $repo $InstallerDir
Copy-Item -Path (Join-Path $PSScriptRoot '*.ps1') -Destination $InstallerDir -Force
Set-Content -LiteralPath (Join-Path $InstallerDir 'installer-path.txt') -Value $InstallerDir
if ($Version) {
    foreach ($f in 'installed-version.txt', 'installed-version-test.txt') { Set-Content -LiteralPath (Join-Path $InstallerDir $f) -Value $Version }
}
Write-Host "[install] installer folder $InstallerDir"

$env:SR2_NO_PAUSE = '1'
& (Get-Patcher $InstallerDir) $GameManaged
exit $LASTEXITCODE
