# Client-Campaigns.ps1 (dot-sourced by Game-Runner.ps1): the campaigns of the launcher's library,
# the highest revision of each id, into the profile's Tracks/Campaigns before the start.

function Install-LibraryCampaigns([string]$State, [string]$folder) {
    $library = Join-Path $State 'CampaignLibrary'
    if (-not (Test-Path -LiteralPath $library)) { return }
    $best = @{}
    foreach ($campaign in Get-ChildItem -LiteralPath $library -Directory) {
        if ($campaign.Name -match '^campaign-([1-9][0-9]{0,14})-r([1-9][0-9]{0,14})$') {
            $id = $Matches[1]; $revision = [long]$Matches[2]
            if (-not $best.ContainsKey($id) -or $revision -gt $best[$id].Revision) { $best[$id] = @{ Revision = $revision; Path = $campaign.FullName } }
        }
    }
    foreach ($id in $best.Keys) {
        $target = Join-Path $folder "Tracks/Campaigns/campaign-$id"
        if (Test-Path -LiteralPath $target) { Remove-Item -LiteralPath $target -Recurse -Force }
        [void](New-Item -ItemType Directory -Force -Path (Split-Path $target))
        Copy-Item -LiteralPath $best[$id].Path -Destination $target -Recurse
    }
}
