# Part of the installer stand-in (dot-sourced by install.ps1 and update.ps1): where the build the
# installer ships comes from. A real installer downloads it; here it is the newest patcher and
# runtime build of the repository (the folder holding DART.sln above the given folder).

function Find-Repo([string]$from) {
    $d = Get-Item -LiteralPath $from
    while ($d -and -not (Test-Path -LiteralPath (Join-Path $d.FullName 'DART.sln'))) { $d = $d.Parent }
    if (-not $d) { throw "no DART.sln above $from" }
    return $d.FullName
}

# Copies the patcher's build output and the newest Dart.Runtime.dll into $dest.
function Copy-Build([string]$repo, [string]$dest) {
    $patcher = Get-ChildItem -Path (Join-Path $repo 'DART/bin') -Recurse -Filter 'DART.dll' -ErrorAction SilentlyContinue |
        Sort-Object LastWriteTimeUtc -Descending | Select-Object -First 1
    $runtime = Get-ChildItem -Path (Join-Path $repo 'Dart.Runtime/bin') -Recurse -Filter 'Dart.Runtime.dll' -ErrorAction SilentlyContinue |
        Sort-Object LastWriteTimeUtc -Descending | Select-Object -First 1
    if (-not $patcher -or -not $runtime) { throw "build the solution first (no DART.dll or Dart.Runtime.dll under $repo)" }
    New-Item -ItemType Directory -Force -Path $dest | Out-Null
    Copy-Item -Path (Join-Path $patcher.DirectoryName '*') -Destination $dest -Recurse -Force
    Copy-Item -LiteralPath $runtime.FullName -Destination $dest -Force
}

# The patcher's executable in $dir (DART.exe on Windows, DART elsewhere).
function Get-Patcher([string]$dir) {
    $exe = Join-Path $dir 'DART.exe'
    if (Test-Path -LiteralPath $exe) { return $exe }
    return (Join-Path $dir 'DART')
}
