# Client-Campaigns.ps1 (body pending)
