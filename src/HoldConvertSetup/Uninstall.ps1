# Removes the app by its install record. Program.Uninstall runs this from a temp folder with a copy
# of the record as -Manifest, so the install folder, Uninstall.exe included, can be deleted.
param([string]$Manifest, [int]$ParentPid)
$ErrorActionPreference = 'Stop'
$parent = Get-Process -Id $ParentPid -ErrorAction SilentlyContinue
if ($parent) { $parent.WaitForExit() }
$record = Get-Content -LiteralPath $Manifest -Raw | ConvertFrom-Json
if ($record.Product -ne 'HoldConvert') { throw 'Penanda instalasi tidak valid. Tidak ada berkas yang dihapus.' }
$root = [System.IO.Path]::GetFullPath($record.Root).TrimEnd('\', '/')
$inside = $root + [System.IO.Path]::DirectorySeparatorChar
foreach ($file in @($record.Files) + '.holdconvert-install.json') {
    $path = [System.IO.Path]::GetFullPath([System.IO.Path]::Combine($root, $file))
    # A recorded path that resolves outside the install folder is left alone.
    if ($path.StartsWith($inside, [System.StringComparison]::OrdinalIgnoreCase) -and (Test-Path -LiteralPath $path -PathType Leaf)) {
        Remove-Item -LiteralPath $path -Force
    }
}
# Only folders left empty are removed, deepest first, so documents, settings and history stay.
if (Test-Path -LiteralPath $root -PathType Container) {
    foreach ($folder in Get-ChildItem -LiteralPath $root -Recurse -Directory -Force | Sort-Object { $_.FullName.Length } -Descending) {
        if (-not (Get-ChildItem -LiteralPath $folder.FullName -Force)) { Remove-Item -LiteralPath $folder.FullName -Force }
    }
    if (-not (Get-ChildItem -LiteralPath $root -Force)) { Remove-Item -LiteralPath $root -Force }
}
# A test-mode install made no uninstall entry and no shortcut.
if (-not $record.TestMode) {
    Remove-Item -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\HoldConvert' -Recurse -Force -ErrorAction SilentlyContinue
    $shortcut = Join-Path ([Environment]::GetFolderPath('Programs')) 'Telravo.lnk'
    if (Test-Path -LiteralPath $shortcut) { Remove-Item -LiteralPath $shortcut -Force }
}
