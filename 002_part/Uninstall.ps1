# Removes Desktop Seasons for the current user: what Setup.Install put in place. The data folder
# (the user's options) stays, as Install itself keeps it across installs.
$local = [Environment]::GetFolderPath('LocalApplicationData')
$root = [IO.Path]::Combine($local, 'Programs', 'DesktopSeasons')
$data = [IO.Path]::Combine($local, 'DesktopSeasons')

# A running app is asked to quit through its command file, as Install does, and gets 6 seconds.
if (Get-Process -Name DesktopSeasons -ErrorAction SilentlyContinue) {
    New-Item -ItemType Directory -Force -Path $data | Out-Null
    Set-Content -Path ([IO.Path]::Combine($data, 'command')) -Value 'quit'
    Wait-Process -Name DesktopSeasons -Timeout 6 -ErrorAction SilentlyContinue
    if (Get-Process -Name DesktopSeasons -ErrorAction SilentlyContinue) {
        Write-Host 'Please quit Desktop Seasons and run the uninstaller again.'
        exit 1
    }
}

Remove-Item -Recurse -Force -ErrorAction SilentlyContinue -Path ([IO.Path]::Combine([Environment]::GetFolderPath('Programs'), 'Desktop Seasons'))
Remove-Item -Force -ErrorAction SilentlyContinue -Path ([IO.Path]::Combine([Environment]::GetFolderPath('DesktopDirectory'), 'Desktop Seasons.lnk'))
Remove-Item -Recurse -Force -ErrorAction SilentlyContinue -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\DesktopSeasons'
# The shortcut starts this script inside the install folder; a folder in use cannot be removed.
Set-Location -Path $local
[Environment]::CurrentDirectory = $local
Remove-Item -Recurse -Force -ErrorAction SilentlyContinue -Path $root
