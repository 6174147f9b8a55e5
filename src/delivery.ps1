# Installs the game from a Taltatec RO bundle (payload/, manifest.json, distribution.json, realm.json)
# into InstallRoot/versions/<version>/ and makes it the current version; the launcher runs it.
param([ValidateSet("Install")][string]$Action, [string]$BundleRoot, [string]$InstallRoot, [switch]$NonInteractive)
$ErrorActionPreference = "Stop"
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }

function Sha256([string]$file) { (Get-FileHash -LiteralPath $file -Algorithm SHA256).Hash.ToLowerInvariant() }

$manifestFile = Join-Path $BundleRoot "manifest.json"
$distribution = Get-Content -LiteralPath (Join-Path $BundleRoot "distribution.json") -Raw | ConvertFrom-Json
$sha = Sha256 $manifestFile
$version = $distribution.version
if ($distribution.brand -ne "ObreLin" -or $sha -ne $distribution.manifestSha256 -or $version -cnotmatch "^[a-f0-9]{32}$" -or -not $sha.StartsWith($version)) { throw "Bundle checksum failed." }
$files = @((Get-Content -LiteralPath $manifestFile -Raw | ConvertFrom-Json).files)

$n = 0
foreach ($f in $files) {
    $source = Join-Path (Join-Path $BundleRoot "payload") $f.path
    if (-not (Test-Path -LiteralPath $source -PathType Leaf) -or (Get-Item -LiteralPath $source).Length -ne $f.bytes -or (Sha256 $source) -ne $f.sha256) { throw "Bundle file checksum failed: $($f.path)" }
    $n++; "verify $n/$($files.Count)"
}

$target = Join-Path (Join-Path $InstallRoot "versions") $version
$n = 0
foreach ($f in $files) {
    $destination = Join-Path $target $f.path
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $destination) | Out-Null
    Copy-Item -LiteralPath (Join-Path (Join-Path $BundleRoot "payload") $f.path) -Destination $destination -Force
    $n++; "copy $n/$($files.Count)"
}
Copy-Item -LiteralPath $manifestFile -Destination (Join-Path $target ".release.json") -Force
Copy-Item -LiteralPath (Join-Path $BundleRoot "realm.json") -Destination $InstallRoot -Force
$launcher = Get-ChildItem -LiteralPath $BundleRoot -Filter "*Setup*.exe" | Select-Object -First 1
$installed = Join-Path $InstallRoot ($launcher.Name -replace "Setup", "")
Copy-Item -LiteralPath $launcher.FullName -Destination $installed -Force

# The version that was current before stays as previous, so the launcher can roll back to it.
$stateFile = Join-Path $InstallRoot "current.json"
$previous = $null
if (Test-Path -LiteralPath $stateFile) { $old = Get-Content -LiteralPath $stateFile -Raw | ConvertFrom-Json; $previous = if ($old.current -ne $version) { $old.current } else { $old.previous } }
[IO.File]::WriteAllText($stateFile, (@{ schema = 1; brand = "ObreLin"; current = $version; previous = $previous } | ConvertTo-Json -Compress))

if ($env:OS -eq "Windows_NT") {
    $shortcut = (New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path ([Environment]::GetFolderPath("Desktop")) "Taltatec RO.lnk"))
    $shortcut.TargetPath = $installed; $shortcut.WorkingDirectory = $InstallRoot; $shortcut.Save()
}
