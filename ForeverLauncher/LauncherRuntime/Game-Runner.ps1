# Game-Runner.ps1: starts the game (-Mode Online or Offline) or its configurator (-Mode Configure)
# for the launcher. Reads one JSON line on stdin and reports one JSON event a line on stdout.
param([string]$Mode, [string]$Root, [string]$State)
$ErrorActionPreference = 'Stop'
$utf8 = New-Object Text.UTF8Encoding $false
$events = New-Object IO.StreamWriter ([Console]::OpenStandardOutput(), $utf8)
$events.AutoFlush = $true
function Send($value) { $events.WriteLine((ConvertTo-Json $value -Compress)) }
function Save-Json([string]$path, $value) { [IO.File]::WriteAllText($path, (ConvertTo-Json $value -Compress), $utf8) }

try {
    . (Join-Path $PSScriptRoot 'Client-Config.ps1')
    . (Join-Path $PSScriptRoot 'Client-Campaigns.ps1')
    . (Join-Path $PSScriptRoot 'Client-Stats.ps1')
    $binary = Split-Path $PSScriptRoot
    $request = (New-Object IO.StreamReader ([Console]::OpenStandardInput(), $utf8)).ReadLine() | ConvertFrom-Json
    $master = (Get-Content -Raw -LiteralPath (Join-Path $Root 'EvnoZo-files.json') | ConvertFrom-Json).master
    $login = [string]$request.login
    if ($Mode -eq 'Configure') { $folder = Join-Path $State 'UserData' }
    elseif ($login -cnotmatch '^[a-z0-9_][a-z0-9_.-]{2,31}$') { throw 'Enter a valid player login.' }
    elseif ($Mode -eq 'Offline') { $folder = Join-Path $State "Players/$login/Offline-v1" }
    elseif ($Mode -eq 'Online') {
        $sha = [Security.Cryptography.SHA256]::Create()
        $hash = (-join ($sha.ComputeHash($utf8.GetBytes($master)) | ForEach-Object { $_.ToString('x2') })).Substring(0, 32)
        $folder = Join-Path $State "Players/$login/Online-v6/$hash"
    }
    else { throw "Unknown mode: $Mode" }
    [void](New-Item -ItemType Directory -Force -Path $folder)
    $settings = Read-LauncherSettings $Root $State

    Send @{ event = 'phase'; message = 'Applying game settings...' }
    Sync-GameSettings $binary $Root $State $folder 'PrepareProfile'
    if ($Mode -ne 'Configure') {
        Send @{ event = 'phase'; message = 'Installing library campaigns...' }
        Install-LibraryCampaigns $State $folder
        $scores = Get-ScoreState $folder $login
        $version = [Diagnostics.FileVersionInfo]::GetVersionInfo((Join-Path $binary 'ForeverLauncher.exe')).FileVersion
        $record = @{ launcher_version = $version; login = $login; master = $master; automatic_login = ($Mode -eq 'Online'); started = (Get-Date).ToUniversalTime().ToString('o'); mode = $Mode; profile = $folder }
        Save-Json (Join-Path $State $(if ($Mode -eq 'Online') { 'last-launch.json' } else { 'last-offline-launch.json' })) $record
        if ($Mode -eq 'Online' -and $request.remember) {
            try {
                Add-Type -AssemblyName System.Security
                $protected = [Security.Cryptography.ProtectedData]::Protect($utf8.GetBytes([string]$request.game_password), $utf8.GetBytes('TMHub.Nations.RememberedLogin.v1'), 'CurrentUser')
                Save-Json (Join-Path $State 'remembered-login.json') @{ login = $login; protectedPassword = [Convert]::ToBase64String($protected) }
            }
            catch { Send @{ event = 'settings_warning'; message = 'Your sign-in could not be remembered on this computer.' } }
        }
    }

    $game = Start-Game $Mode $Root $folder $login $request $settings
    if ($Mode -eq 'Configure') { Send @{ event = 'configuration_started' } }
    else {
        Send @{ event = 'game_started'; pid = $game.Id }
        $saved = Read-JsonFile (Join-Path $State 'settings.json')
        if (-not $saved) { $saved = New-Object PSObject }
        $saved | Add-Member -Force NoteProperty lastLogin $login
        Save-Json (Join-Path $State 'settings.json') $saved
    }
    $request = $null
    $game.WaitForExit()
    $code = $game.ExitCode
    Sync-GameSettings $binary $Root $State $folder 'CaptureProfile'
    $done = @{ event = 'done'; exit_code = $code }
    if ($Mode -ne 'Configure') { $done.progress_status = Compare-ScoreState $scores $folder $login }
    Save-Json (Join-Path $State 'last-exit.json') @{ exited = $true; exit_code = $code; code = $(if ($code -eq 0) { 'ok' } else { 'game_error' }); mode = $Mode; finished = (Get-Date).ToUniversalTime().ToString('o') }
    Send $done
}
catch {
    Send @{ event = 'error'; message = $_.Exception.Message }
    exit 1
}
