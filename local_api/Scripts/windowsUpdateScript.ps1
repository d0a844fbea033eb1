# Automatic update (Windows), run every hour by UpdateAutomaticService with the installed version.
# A newer build unpacked into the folder "update" beside the application replaces the installed files.
param([string]$CurrentVersion)
$appDir = Split-Path $PSScriptRoot -Parent
$updateDir = Join-Path $appDir "update"
$versionFile = Join-Path $updateDir "Scripts\version.txt"
if (-not (Test-Path $versionFile)) { exit 0 }
$newVersion = (Get-Content $versionFile -Raw).Trim()
if ([version]$newVersion -le [version]$CurrentVersion.Trim()) { exit 0 }
Copy-Item -Path (Join-Path $updateDir "*") -Destination $appDir -Recurse -Force
Remove-Item -Path $updateDir -Recurse -Force
exit 0
