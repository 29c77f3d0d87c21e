# Stand-in for Windows' NetSecurity module, that is for the Windows firewall: only the cmdlets and
# parameters that FirewallService calls, under their real names. It keeps the three profiles and the
# rules in a JSON file: $env:FIREWALL_STUB_STATE, else firewall-stub.json in the temp folder.

function Get-StatePath {
    if ($env:FIREWALL_STUB_STATE) { $env:FIREWALL_STUB_STATE }
    else { Join-Path ([IO.Path]::GetTempPath()) 'firewall-stub.json' }
}

function Read-State {
    $path = Get-StatePath
    if (Test-Path $path) { $state = Get-Content -Raw $path | ConvertFrom-Json -AsHashtable }
    else { $state = @{ Profiles = @{ Domain = $true; Private = $true; Public = $true } } }
    $state.Rules = [Collections.Generic.List[object]]@($state.Rules | Where-Object { $_ })
    $state
}

function Save-State($State) {
    ConvertTo-Json -InputObject $State -Depth 4 | Set-Content -Path (Get-StatePath)
}

# The rule of this Name, or the not-found error that the real cmdlets give.
function Find-Rule($State, $Name) {
    $rule = $State.Rules | Where-Object { $_.Name -eq $Name }
    if (-not $rule) { Write-NotFound 'Name' $Name }
    $rule
}

function Write-NotFound($Property, $Value) {
    Write-Error -Category ObjectNotFound -Message ("No MSFT_NetFirewallRule objects found with property " +
        "'$Property' equal to '$Value'.  Verify the value of the property and retry.")
}

function Get-NetFirewallProfile {
    $state = Read-State
    foreach ($name in 'Domain', 'Private', 'Public') {
        [pscustomobject]@{ Name = $name; Enabled = [bool]$state.Profiles[$name] }
    }
}

function Set-NetFirewallProfile {
    param([string[]]$Profile, [ValidateSet('True', 'False')][string]$Enabled)
    $state = Read-State
    foreach ($name in $Profile) { $state.Profiles[$name] = $Enabled -eq 'True' }
    Save-State $state
}

function Get-NetFirewallRule {
    param([string]$Group)
    $rules = (Read-State).Rules | Where-Object { $_.Group -eq $Group }
    if (-not $rules) { Write-NotFound 'Group' $Group }
    foreach ($rule in $rules) { [pscustomobject]$rule }
}

function Get-NetFirewallPortFilter {
    param([Parameter(ValueFromPipeline)]$AssociatedNetFirewallRule)
    $rule = Find-Rule (Read-State) $AssociatedNetFirewallRule.Name
    if ($rule) { [pscustomobject]@{ InstanceID = $rule.Name; Protocol = $rule.Protocol; LocalPort = $rule.LocalPort } }
}

function New-NetFirewallRule {
    param([string]$Name, [string]$DisplayName, [string]$Group, [string]$Direction, [string]$Protocol,
        [string]$LocalPort, [ValidateSet('Allow', 'Block')][string]$Action)
    $state = Read-State
    $rule = @{ Name = $Name; DisplayName = $DisplayName; Group = $Group; Direction = $Direction
        Protocol = $Protocol; LocalPort = $LocalPort; Action = $Action }
    $state.Rules.Add($rule)
    Save-State $state
    [pscustomobject]$rule
}

function Set-NetFirewallRule {
    param([string]$Name, [string]$NewDisplayName, [string]$Protocol, [string]$LocalPort,
        [ValidateSet('Allow', 'Block')][string]$Action)
    $state = Read-State
    $rule = Find-Rule $state $Name
    if (-not $rule) { return }
    $rule.DisplayName = $NewDisplayName
    $rule.Protocol = $Protocol
    $rule.LocalPort = $LocalPort
    $rule.Action = $Action
    Save-State $state
}

function Remove-NetFirewallRule {
    param([string]$Name)
    $state = Read-State
    $rule = Find-Rule $state $Name
    if (-not $rule) { return }
    $state.Rules.Remove($rule) | Out-Null
    Save-State $state
}

Export-ModuleMember -Function *-NetFirewall*
