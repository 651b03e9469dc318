# Stand-in for the Ixveto Insights installer, served by the stand-in download site in
# stubs/screen-installer. It installs nothing: it only notes in ixveto-screen.log,
# beside itself, that it ran.
param([switch]$Install)

if ($Install) {
    Add-Content -Path (Join-Path $PSScriptRoot "ixveto-screen.log") -Value "$(Get-Date -Format o) install requested"
}
