# Stand-in for the installer's updater (update.ps1 in a DART folder). It stages version -Version:
# the new build goes into <installer>/staged with installed-version(-test).txt saying -Version,
# pending-update.txt in the installer folder names the version and .post-exit-lock is held while
# it waits for the game to exit (the running runtime's DartUpdatePopup shows the update, saves and
# quits). Then it runs the patcher's --apply, which copies the staged build over the installer
# folder and patches the game with it, and clears the marker, the lock and the staged folder.
#   update.ps1 -Version <v> -GameManaged <game>/SpeedRunners 2_Data/Managed [-InstallerDir <dir>]
param(
    [Parameter(Mandatory = $true)][string]$Version,
    [Parameter(Mandatory = $true)][string]$GameManaged,
    [string]$InstallerDir
)
$ErrorActionPreference = 'Stop'
. (Join-Path $PSScriptRoot 'payload.ps1')
$GameProcess = 'SpeedRunners 2'

$repo = Find-Repo $PSScriptRoot
if (-not $InstallerDir) { $InstallerDir = Join-Path $repo 'out/installer' }
$InstallerDir = (Resolve-Path -LiteralPath $InstallerDir).Path
$staged = Join-Path $InstallerDir 'staged'
$marker = Join-Path $InstallerDir 'pending-update.txt'
$lock = Join-Path $InstallerDir '.post-exit-lock'

if (Test-Path -LiteralPath $staged) { Remove-Item -LiteralPath $staged -Recurse -Force }
Copy-Build $repo $staged
foreach ($f in 'installed-version.txt', 'installed-version-test.txt') { Set-Content -LiteralPath (Join-Path $staged $f) -Value $Version }

Set-Content -LiteralPath $lock -Value $PID
try {
    Set-Content -LiteralPath $marker -Value $Version
    Write-Host "[update] staged $Version; waiting for $GameProcess to exit"
    while (Get-Process -Name $GameProcess -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 250 }

    $env:SR2_NO_PAUSE = '1'
    & (Get-Patcher $InstallerDir) --apply $staged $GameManaged
    $code = $LASTEXITCODE
    Write-Host "[update] --apply exited with $code"
}
finally {
    Remove-Item -LiteralPath $marker, $lock -Force -ErrorAction SilentlyContinue
}
if ($code -eq 0) { Remove-Item -LiteralPath $staged -Recurse -Force }
exit $code
