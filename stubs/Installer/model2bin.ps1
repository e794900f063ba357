# Stands in for the installer's model2bin.ps1, the converter Create skin runs from the installer
# folder in model mode (DartUserSkin.CreateSkin / RunModel2Bin): powershell.exe -File model2bin.ps1
# -InputModel <model> -OutDir <dir> [-HeadHint <hint>]. It reads a glTF 2.0 binary (.glb) with its
# images embedded and takes each material's BaseColor image: the first whose image or material name
# contains -HeadHint becomes head.bin, the first other one tex.bin, each converted by png2bin.ps1
# beside this script (PNG images only). Exit 0 when tex.bin was written, 1 otherwise.
param(
  [Parameter(Mandatory=$true)][string]$InputModel,
  [Parameter(Mandatory=$true)][string]$OutDir,
  [string]$HeadHint
)
$ErrorActionPreference = 'Stop'
try {
  $f = [System.IO.File]::ReadAllBytes($InputModel)
  if ($f.Length -lt 20 -or [BitConverter]::ToUInt32($f, 0) -ne 0x46546C67 -or [BitConverter]::ToUInt32($f, 4) -ne 2) { throw 'not a glTF 2.0 .glb' }
  $jsonLen = [BitConverter]::ToInt32($f, 12)
  $gltf = [System.Text.Encoding]::UTF8.GetString($f, 20, $jsonLen) | ConvertFrom-Json
  $bin = 28 + $jsonLen   # the BIN chunk's data, after its 8-byte chunk header
  $done = @{}
  foreach ($m in $gltf.materials) {
    $t = $m.pbrMetallicRoughness.baseColorTexture
    if ($null -eq $t) { continue }
    $img = $gltf.images[$gltf.textures[$t.index].source]
    $out = if ($HeadHint -and "$($img.name) $($m.name)" -like "*$HeadHint*") { 'head.bin' } else { 'tex.bin' }
    if ($done[$out]) { continue }
    $bv = $gltf.bufferViews[$img.bufferView]
    $png = Join-Path $OutDir ($out + '.png')
    [System.IO.File]::WriteAllBytes($png, [System.ArraySegment[byte]]::new($f, $bin + [int]$bv.byteOffset, $bv.byteLength).ToArray())
    & (Join-Path $PSScriptRoot 'png2bin.ps1') -InputPng $png -OutBin (Join-Path $OutDir $out)
    $done[$out] = $LASTEXITCODE -eq 0
    Remove-Item -LiteralPath $png
  }
  if (-not $done['tex.bin']) { throw 'no BaseColor PNG image in the model' }
  Write-Output ('[model2bin] OK ' + (Join-Path $OutDir 'tex.bin'))
  exit 0
}
catch {
  Write-Output ('[model2bin] ERROR ' + $_.Exception.Message)
  exit 1
}
