# Local-Tasks.ps1: local jobs for the launcher. -Mode ImportCampaign reads {"archive_path"} on stdin,
# checks the campaign ZIP and unpacks it to CampaignLibrary/campaign-<id>-r<revision>; the last
# stdout line is a JSON object, and the exit code is not 0 when the ZIP is refused.
param([string]$Mode, [string]$Root, [string]$State)
$ErrorActionPreference = 'Stop'
$utf8 = New-Object Text.UTF8Encoding $false

function Copy-Entry($entry, [string]$path) {
    $source = $entry.Open()
    $target = [IO.File]::Create($path)
    try {
        $buffer = New-Object byte[] 65536
        $total = 0
        while (($count = $source.Read($buffer, 0, $buffer.Length)) -gt 0) {
            $total += $count
            if ($total -gt $entry.Length) { throw "$($entry.FullName) is larger than it claims." }
            $target.Write($buffer, 0, $count)
        }
    }
    finally { $target.Dispose(); $source.Dispose() }
}

try {
    if ($Mode -ne 'ImportCampaign') { throw "Unknown task: $Mode" }
    $request = (New-Object IO.StreamReader ([Console]::OpenStandardInput(), $utf8)).ReadLine() | ConvertFrom-Json
    Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.FileSystem
    $zip = [IO.Compression.ZipFile]::OpenRead([string]$request.archive_path)
    $staging = $null
    try {
        $entries = @{}
        $bytes = 0
        foreach ($entry in $zip.Entries) {
            $name = $entry.FullName.Replace('\', '/')
            if ($name.StartsWith('/') -or $name.Contains(':') -or ('/' + $name + '/').Contains('/../')) { throw "$name leaves the campaign folder." }
            $bytes += $entry.Length
            if ($entry.Length -gt 32MB -or $bytes -gt 512MB) { throw 'The campaign is too large.' }
            $entries[$name] = $entry
        }
        $index = $entries['library.json']
        if (-not $index -or $index.Length -gt 64KB) { throw 'library.json is missing.' }
        $reader = New-Object IO.StreamReader ($index.Open(), $utf8)
        $library = $reader.ReadToEnd() | ConvertFrom-Json
        $reader.Dispose()
        $maps = @($library.files)
        if ($library.format -ne 'trackmania-campaign-library' -or [string]$library.id -notmatch '^[1-9][0-9]{0,14}$' -or [string]$library.revision -notmatch '^[1-9][0-9]{0,14}$' -or
            -not ($library.title -is [string]) -or -not $library.title -or $maps.Count -lt 1 -or $maps.Count -gt 50) { throw 'library.json is not a campaign library.' }
        foreach ($map in $maps) {
            if (-not ($map -is [string]) -or $map -notmatch '^[^\\/:*?"<>|]{1,128}$' -or $map.Trim('.') -eq '' -or -not $entries[$map]) { throw "Map $map is missing." }
        }
        $libraryRoot = Join-Path $State 'CampaignLibrary'
        $target = Join-Path $libraryRoot "campaign-$($library.id)-r$($library.revision)"
        $staging = Join-Path $libraryRoot ('.import-' + [Guid]::NewGuid().ToString('N'))
        [void](New-Item -ItemType Directory -Force -Path $staging)
        Copy-Entry $index (Join-Path $staging 'library.json')
        foreach ($map in $maps) { Copy-Entry $entries[$map] (Join-Path $staging $map) }
        if (Test-Path -LiteralPath $target) { Remove-Item -LiteralPath $target -Recurse -Force }
        Move-Item -LiteralPath $staging -Destination $target
        $staging = $null
    }
    finally {
        $zip.Dispose()
        if ($staging -and (Test-Path -LiteralPath $staging)) { Remove-Item -LiteralPath $staging -Recurse -Force }
    }
    ConvertTo-Json @{ ok = $true; key = [string]$library.id; revision = [string]$library.revision; title = $library.title; maps = $maps.Count } -Compress
}
catch {
    ConvertTo-Json @{ ok = $false; error = $_.Exception.Message } -Compress
    exit 1
}
