# Client-Config.ps1 (dot-sourced by Game-Runner.ps1): the launcher settings and the game settings
# into the launch, and the start of the game or its configurator.

function Read-JsonFile([string]$path) {
    try { Get-Content -Raw -LiteralPath $path | ConvertFrom-Json } catch { $null }
}

# The launcher's settings as SettingsStore.Read merges them: defaults, the install's defaults, the user's file.
function Read-LauncherSettings([string]$Root, [string]$State) {
    $value = @{ classic = $false; cpuCompatibility = $true; cpuCores = 4; lowPriority = $true; openHub = $false; showPlayerPictures = $true; language = 'en' }
    foreach ($file in (Read-JsonFile (Join-Path $Root 'default-settings.json')), (Read-JsonFile (Join-Path $State 'settings.json'))) {
        if ($file) { foreach ($setting in $file.PSObject.Properties) { $value[$setting.Name] = $setting.Value } }
    }
    $value
}

# Step is PrepareProfile (before the start) or CaptureProfile (after the exit) of the launcher's GameSettingsStore.
function Sync-GameSettings([string]$binary, [string]$Root, [string]$State, [string]$folder, [string]$step) {
    try {
        [void][Reflection.Assembly]::LoadFrom((Join-Path $binary 'ForeverLauncher.exe'))
        $store = New-Object ForeverLauncher.GameSettingsStore $Root, $State, $binary
        if ($step -eq 'PrepareProfile') { $store.PrepareProfile($folder) } else { $store.CaptureProfile($folder) }
    }
    catch { Send @{ event = 'settings_warning'; message = 'Game settings could not be synchronised with this profile. The game uses the settings it has.' } }
}

# Starts the game (classic build when chosen) or the configurator in the profile folder; the
# password goes to the game's standard input, never on its command line.
function Start-Game([string]$Mode, [string]$Root, [string]$folder, [string]$login, $request, $settings) {
    $exe = 'TmForever.exe'
    if ($Mode -eq 'Configure') { $exe = 'TmForeverLauncher.exe' } elseif ($settings.classic -eq $true) { $exe = 'TmForever-Classic.exe' }
    $path = Join-Path $Root $exe
    if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { throw "$exe is missing. Verify the game files in Support." }
    $arguments = @("/profile:""$folder""")
    if ($Mode -ne 'Configure') {
        $arguments += "/login:$login"
        if ($settings.language -eq 'de') { $arguments += '/lang:de' } else { $arguments += '/lang:en' }
        if ($request.join_server) { $arguments += "/join:$($request.join_server)" }
        if ($settings.cpuCompatibility -eq $true) { $arguments += '/safecpu' }
        if ($settings.showPlayerPictures -eq $false) { $arguments += '/nopictures' }
        if ($settings.openHub -eq $true) { $arguments += '/openhub' }
    }
    $info = New-Object Diagnostics.ProcessStartInfo $path, ($arguments -join ' ')
    $info.UseShellExecute = $false
    $info.RedirectStandardInput = $true
    $info.WorkingDirectory = $Root
    $game = [Diagnostics.Process]::Start($info)
    if ($Mode -ne 'Configure') {
        $cores = [Math]::Max(1, [Math]::Min([int]$settings.cpuCores, [Environment]::ProcessorCount))
        $game.ProcessorAffinity = [IntPtr]((1 -shl $cores) - 1)
        if ($settings.lowPriority -ne $false) { $game.PriorityClass = 'BelowNormal' }
    }
    if ($request.game_password) {
        $secret = $utf8.GetBytes([string]$request.game_password + "`n")
        $game.StandardInput.BaseStream.Write($secret, 0, $secret.Length)
        [Array]::Clear($secret, 0, $secret.Length)
    }
    $game.StandardInput.Close()
    $game
}
