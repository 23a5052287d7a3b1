# Stand-in for the release packaging, which is not part of this repository. It writes a setup that
# carries the app: the published setup's bytes, a zip of the app folder, then the 56-byte footer
# that PayloadFooter.Read finds ("HOLDCONVERTPKG01", the zip's length as Int64, its SHA-256).
param(
    [Parameter(Mandatory)][string]$Setup,
    [Parameter(Mandatory)][string]$App,
    [Parameter(Mandatory)][string]$Output
)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.IO.Compression
$resolve = { param($path) $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($path) }
$appRoot = (& $resolve $App).TrimEnd('\', '/')
$zipPath = [System.IO.Path]::GetTempFileName()
try {
    # The zip is built in a file of its own, because its offsets must count from its own start.
    $zip = [System.IO.File]::Create($zipPath)
    $archive = New-Object System.IO.Compression.ZipArchive($zip, [System.IO.Compression.ZipArchiveMode]::Create)
    foreach ($file in Get-ChildItem -LiteralPath $appRoot -Recurse -File -Force) {
        $entry = $archive.CreateEntry($file.FullName.Substring($appRoot.Length + 1).Replace('\', '/'))
        $target = $entry.Open()
        $source = [System.IO.File]::OpenRead($file.FullName)
        $source.CopyTo($target)
        $source.Dispose()
        $target.Dispose()
    }
    $archive.Dispose()
    $zip = [System.IO.File]::OpenRead($zipPath)
    $length = $zip.Length
    $hash = [System.Security.Cryptography.SHA256]::Create().ComputeHash($zip)
    $zip.Position = 0
    $packed = [System.IO.File]::Create((& $resolve $Output))
    $setupStream = [System.IO.File]::OpenRead((& $resolve $Setup))
    $setupStream.CopyTo($packed)
    $setupStream.Dispose()
    $zip.CopyTo($packed)
    $zip.Dispose()
    $footer = [byte[]]([System.Text.Encoding]::ASCII.GetBytes('HOLDCONVERTPKG01') + [System.BitConverter]::GetBytes([long]$length) + $hash)
    $packed.Write($footer, 0, $footer.Length)
    $packed.Dispose()
}
finally {
    Remove-Item -LiteralPath $zipPath -Force
}
