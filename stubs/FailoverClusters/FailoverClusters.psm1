# Stand-in for the FailoverClusters module of a Windows failover cluster, which can't be had here.
# Get-ClusterSharedVolume reads the volumes from the CSV file named by $env:CLUSTER_VOLUMES, else
# volumes.csv beside this module (columns Name, FriendlyVolumeName, Size, FreeSpace), and returns
# objects shaped like the real cmdlet's.
function Get-ClusterSharedVolume
{
    param([Parameter(Position = 0)][string] $Name)

    $path = if ($env:CLUSTER_VOLUMES) { $env:CLUSTER_VOLUMES } else { Join-Path $PSScriptRoot 'volumes.csv' }
    foreach ($row in Import-Csv -LiteralPath $path)
    {
        # -eq and not -like: a backtick in a name is a wildcard escape.
        if ($PSBoundParameters.ContainsKey('Name') -and $row.Name -ne $Name)
        {
            continue
        }
        [pscustomobject]@{
            Name = $row.Name
            State = 'Online'
            SharedVolumeInfo = @([pscustomobject]@{
                FaultState = 'NoFaults'
                FriendlyVolumeName = $row.FriendlyVolumeName
                MaintenanceMode = $false
                Partition = [pscustomobject]@{ Size = [long]$row.Size; FreeSpace = [long]$row.FreeSpace }
                PartitionNumber = 2
                RedirectedAccess = $false
            })
        }
    }
}

Export-ModuleMember -Function Get-ClusterSharedVolume
