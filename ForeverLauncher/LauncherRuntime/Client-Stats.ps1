# Client-Stats.ps1 (dot-sourced by Game-Runner.ps1): the profile's score file at the start against
# the same file after the exit gives progress_status; progress the game lost is put back.

function Get-ScoreState([string]$folder, [string]$login) {
    $path = Join-Path $folder "Scores/$login.Scores.Gbx"
    if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { return $null }
    @{ Bytes = [IO.File]::ReadAllBytes($path); Time = (Get-Item -LiteralPath $path).LastWriteTimeUtc }
}

function Compare-ScoreState($before, [string]$folder, [string]$login) {
    $after = Get-ScoreState $folder $login
    if (-not $after -or $after.Bytes.Length -eq 0) {
        if ($before) {
            $path = Join-Path $folder "Scores/$login.Scores.Gbx"
            [void](New-Item -ItemType Directory -Force -Path (Split-Path $path))
            [IO.File]::WriteAllBytes($path, $before.Bytes)
        }
        return 'not_saved'
    }
    if (-not $before -or [Convert]::ToBase64String($after.Bytes) -ne [Convert]::ToBase64String($before.Bytes)) { return 'saved' }
    if ($after.Time -gt $before.Time) { return 'unchanged' }
    'not_saved'
}
