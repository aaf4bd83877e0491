# Storage.ps1 – disk actions of DiskClone on Windows (Windows PowerShell 5.1, Storage module;
# virtual disks through Hyper-V's New-VHD or diskpart, attached with Mount-DiskImage).
# DiskClone starts: powershell.exe -File Storage.ps1 -Action <name> -Request <file with JSON>.
# The answer is JSON on stdout and nothing else; a failure writes a message for the user to stderr
# and exits with 1.
param(
  [Parameter(Mandatory = $true)][string]$Action,
  [Parameter(Mandatory = $true)][string]$Request
)

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
$MiB = [long]1048576
$BasicData = 'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'

function Fail([string]$message) { throw $message }

# Stays the same for the same disk and changes when another disk takes its number.
function Identity($disk) { ('{0}|{1}' -f $disk.UniqueId, $disk.Path) }

function Info($disk) {
  [ordered]@{
    Number = [int]$disk.Number; Sector = [int]$disk.LogicalSectorSize; Size = [long]$disk.Size
    Name = [string]$disk.FriendlyName; Serial = ([string]$disk.SerialNumber).Trim(); Identity = (Identity $disk)
    Bus = [string]$disk.BusType; Style = [string]$disk.PartitionStyle
    Offline = [bool]$disk.IsOffline; ReadOnly = [bool]$disk.IsReadOnly
    System = [bool]($disk.IsSystem -or $disk.IsBoot); Clustered = [bool]$disk.IsClustered
  }
}

# The disk must still be the one DiskClone chose: same number, identity, size and sector.
function Checked($r) {
  $disk = Get-Disk -Number ([int]$r.Number) -ErrorAction SilentlyContinue
  if (-not $disk -or (Identity $disk) -ne [string]$r.Identity -or [long]$disk.Size -ne [long]$r.Size -or [int]$disk.LogicalSectorSize -ne [int]$r.Sector) {
    Fail ('Změnila se identita disku {0}. Obnovte seznam disků.' -f $r.Number)
  }
  $disk
}

function Kind($partition) {
  if ($partition.GptType) { return $partition.GptType.Trim('{}').ToLowerInvariant() }
  'MBR:{0:X2}' -f [int]$partition.MbrType
}

function VolumeOf($partition) { $partition | Get-Volume -ErrorAction SilentlyContinue | Select-Object -First 1 }

function RoundUp([long]$bytes) { [long]([math]::Ceiling($bytes / $MiB) * $MiB) }

# The partitions as Windows sees them: what it supports now (Minimum, Maximum), the used bytes and
# the floor a working copy can reach, where unmovable files are no obstacle.
function Layout($disk) {
  $partitions = @(Get-Partition -DiskNumber $disk.Number -ErrorAction SilentlyContinue | Sort-Object Offset)
  $sector = [long]$disk.LogicalSectorSize
  $end = [long]$disk.Size
  if ([string]$disk.PartitionStyle -eq 'GPT') { $end -= ([math]::Ceiling(16384 / $sector) + 1) * $sector }
  $parts = @()
  for ($i = 0; $i -lt $partitions.Count; $i++) {
    $p = $partitions[$i]
    $offset = [long]$p.Offset; $size = [long]$p.Size
    $next = if ($i + 1 -lt $partitions.Count) { [long]$partitions[$i + 1].Offset } else { $end }
    $volume = VolumeOf $p
    $fileSystem = if ($volume) { [string]$volume.FileSystem } else { '' }
    $used = if ($volume) { [long]$volume.Size - [long]$volume.SizeRemaining } else { [long]0 }
    $kind = Kind $p
    $basic = $kind -eq $BasicData -or $kind -eq 'MBR:07' -or $kind -eq 'MBR:0B' -or $kind -eq 'MBR:0C'
    $protected = [bool]($p.IsSystem -or $p.IsBoot -or $p.IsActive)
    $part = [ordered]@{ Number = [int]$p.PartitionNumber; Offset = $offset; Size = $size; Name = ''; Editable = $false; Rebuild = $false
      Minimum = $size; Maximum = $size; Used = $used; Floor = [long]0; Reason = 'Windows velikost tohoto oddílu nemění.' }
    if ($volume) { $part.Name = (('{0}: {1}' -f $volume.DriveLetter, $volume.FileSystemLabel) -replace '^: ', '').Trim() }
    if (($fileSystem -eq 'FAT32' -or $fileSystem -eq 'exFAT') -and $basic -and -not $protected) {
      # FAT is not resized by Windows: the partition is rebuilt and its files copied back.
      $part.Editable = $true; $part.Rebuild = $true
      $part.Minimum = [math]::Min($size, [math]::Max([math]::Min($size, 128 * $MiB), (RoundUp ($used + [math]::Max($used / 10, 32 * $MiB)))))
      $part.Maximum = $next - $offset
      $part.Reason = 'Přestavba FAT32/exFAT v pracovní kopii: soubory se zkopírují, oddíl se vytvoří znovu a soubory se ověří SHA-256.'
    } elseif ($fileSystem -eq 'NTFS' -and $basic -and -not $p.IsSystem) {
      $supported = Get-PartitionSupportedSize -DiskNumber $disk.Number -PartitionNumber $p.PartitionNumber -ErrorAction SilentlyContinue
      if ($supported) {
        $part.Editable = $true
        $part.Minimum = [long]$supported.SizeMin; $part.Maximum = [long]$supported.SizeMax
        $part.Floor = [math]::Min([long]$supported.SizeMin, [math]::Max($MiB, (RoundUp ($used + [math]::Max($used / 20, 64 * $MiB)))))
        $part.Reason = 'Windows nyní dovolí velikost od {0:0.###} do {1:0.###} GiB.' -f ($part.Minimum / 1GB), ($part.Maximum / 1GB)
      } else { $part.Reason = 'Windows nyní nedokáže určit podporovanou velikost tohoto oddílu NTFS.' }
    }
    $parts += $part
  }
  [ordered]@{ Parts = $parts }
}

# What ResizePlan answers: the resulting partitions in LayoutReader's form.
function Result($disk) {
  $parts = @()
  foreach ($p in @(Get-Partition -DiskNumber $disk.Number | Sort-Object Offset)) {
    $volume = VolumeOf $p
    $parts += [ordered]@{ Number = [int]$p.PartitionNumber; Offset = [long]$p.Offset; Size = [long]$p.Size; Kind = (Kind $p)
      Guid = if ($p.Guid) { $p.Guid.Trim('{}').ToLowerInvariant() } else { '' }; FileSystem = if ($volume) { [string]$volume.FileSystem } else { '' } }
  }
  [ordered]@{ Parts = $parts }
}

function FindPartition($number, $offset) {
  $partition = Get-Partition -DiskNumber $number | Where-Object { [long]$_.Offset -eq [long]$offset } | Select-Object -First 1
  if (-not $partition) { Fail ('Na disku {0} nezačíná na pozici {1} B žádný oddíl.' -f $number, $offset) }
  $partition
}

function AttachedImage($path) {
  $image = Get-DiskImage -ImagePath $path -ErrorAction SilentlyContinue
  if ($image -and $image.Attached) { return $image }
  $null
}

# Attaches a virtual disk and waits until Windows gives it a disk number.
function Attach([string]$path, [string]$access, [bool]$letters) {
  if (-not (Test-Path -LiteralPath $path)) { Fail ('Virtuální disk neexistuje: {0}' -f $path) }
  if (-not (AttachedImage $path)) {
    if ($letters) { Mount-DiskImage -ImagePath $path -Access $access | Out-Null }
    else { Mount-DiskImage -ImagePath $path -Access $access -NoDriveLetter | Out-Null }
  }
  for ($try = 0; $try -lt 50; $try++) {
    $disk = Get-DiskImage -ImagePath $path | Get-Disk -ErrorAction SilentlyContinue
    if ($disk) { return $disk }
    Start-Sleep -Milliseconds 200
  }
  Fail ('Windows nepřidělil připojenému virtuálnímu disku číslo: {0}' -f $path)
}

function Cancelled($r) {
  if ($r.CancelFile -and (Test-Path -LiteralPath $r.CancelFile)) { Fail 'Operace byla zrušena.' }
}

function Hashes([string]$root) {
  $hashes = @{}
  Get-ChildItem -LiteralPath $root -Recurse -Force -File | Where-Object { $_.FullName -notmatch '\\(System Volume Information|\$RECYCLE\.BIN)(\\|$)' } | ForEach-Object {
    $hashes[$_.FullName.Substring($root.TrimEnd('\').Length)] = (Get-FileHash -LiteralPath $_.FullName -Algorithm SHA256).Hash
  }
  $hashes
}

function CheckHashes([hashtable]$expected, [hashtable]$actual, [string]$where) {
  if ($expected.Count -ne $actual.Count) { Fail ('Počet souborů {0} nesouhlasí ({1} místo {2}).' -f $where, $actual.Count, $expected.Count) }
  foreach ($name in $expected.Keys) {
    if ($actual[$name] -ne $expected[$name]) { Fail ('Kontrola SHA-256 souboru {0} {1} selhala.' -f $name, $where) }
  }
}

function CopyFiles([string]$from, [string]$to, [string]$where) {
  & robocopy.exe $from $to /E /COPY:DAT /DCOPY:DAT /R:1 /W:1 /XD 'System Volume Information' '$RECYCLE.BIN' /NFL /NDL /NJH /NJS /NP | Out-Null
  if ($LASTEXITCODE -ge 8) { Fail ('Kopírování souborů {0} selhalo (robocopy {1}).' -f $where, $LASTEXITCODE) }
}

# A temporary drive letter for a partition of the working copy, as its root (E:\): a folder access
# path would need an empty folder on an NTFS volume. Removed after with Remove-PartitionAccessPath.
function DriveRoot($number, $partitionNumber) {
  Add-PartitionAccessPath -DiskNumber $number -PartitionNumber $partitionNumber -AssignDriveLetter
  $letter = (Get-Partition -DiskNumber $number -PartitionNumber $partitionNumber).DriveLetter
  if (-not [char]::IsLetter($letter)) { Fail ('Oddílu {0} nelze přidělit písmeno jednotky.' -f $partitionNumber) }
  '{0}:\' -f $letter
}

# A FAT32/exFAT partition gets its new size by being recreated: files to Scratch with a SHA-256 of
# each, the partition again at the same offset with the same type, file system and label, the files
# back, and every hash checked.
function Rebuild($disk, $part, $r) {
  $p = FindPartition $disk.Number $part.Offset
  $volume = VolumeOf $p
  if (-not $volume) { Fail ('Oddíl {0} nemá čitelný svazek.' -f $part.Number) }
  $fileSystem = [string]$volume.FileSystem; $label = [string]$volume.FileSystemLabel
  $files = Join-Path $r.Scratch ('files-' + $part.Offset)
  New-Item -ItemType Directory -Force -Path $files | Out-Null
  $mount = DriveRoot $disk.Number $p.PartitionNumber
  $source = Hashes $mount
  CopyFiles $mount $files ('oddílu {0} do pracovní složky' -f $part.Number)
  CheckHashes $source (Hashes $files) 'v pracovní složce'
  Remove-PartitionAccessPath -DiskNumber $disk.Number -PartitionNumber $p.PartitionNumber -AccessPath $mount
  Cancelled $r
  $gptType = $p.GptType
  Remove-Partition -DiskNumber $disk.Number -PartitionNumber $p.PartitionNumber -Confirm:$false
  if ($gptType) { $new = New-Partition -DiskNumber $disk.Number -Offset ([long]$part.Offset) -Size ([long]$part.Desired) -GptType $gptType }
  else { $new = New-Partition -DiskNumber $disk.Number -Offset ([long]$part.Offset) -Size ([long]$part.Desired) -MbrType $(if ($fileSystem -eq 'FAT32') { 'FAT32' } else { 'IFS' }) }
  Format-Volume -Partition $new -FileSystem $fileSystem -NewFileSystemLabel $label -Confirm:$false -Force | Out-Null
  $mount = DriveRoot $disk.Number $new.PartitionNumber
  CopyFiles $files $mount ('zpět na oddíl {0}' -f $part.Number)
  CheckHashes $source (Hashes $mount) ('na přestavěném oddílu {0}' -f $part.Number)
  Remove-PartitionAccessPath -DiskNumber $disk.Number -PartitionNumber $new.PartitionNumber -AccessPath $mount
}

# In the working copy an NTFS volume can go below what Windows supports now, down to its Floor: what
# holds its end and Windows can't move goes (page, hibernation and swap files, the volume's shadow
# copies), then it is defragmented and Windows is asked again.
function FreeEnd($disk, $p, $volume, $part) {
  if ([long]$part.Desired -ge [long](Get-PartitionSupportedSize -DiskNumber $disk.Number -PartitionNumber $p.PartitionNumber).SizeMin) { return }
  $root = DriveRoot $disk.Number $p.PartitionNumber
  foreach ($name in 'pagefile.sys', 'hiberfil.sys', 'swapfile.sys') { Remove-Item -LiteralPath ($root + $name) -Force -ErrorAction SilentlyContinue }
  Get-CimInstance -ClassName Win32_ShadowCopy | Where-Object { $_.VolumeName -eq $volume.Path } | Remove-CimInstance
  Optimize-Volume -DriveLetter $root[0] -Defrag
  Remove-PartitionAccessPath -DiskNumber $disk.Number -PartitionNumber $p.PartitionNumber -AccessPath $root
  $minimum = [long](Get-PartitionSupportedSize -DiskNumber $disk.Number -PartitionNumber $p.PartitionNumber).SizeMin
  if ([long]$part.Desired -lt $minimum) { Fail ('Oddíl {0} nelze ani po uvolnění konce v pracovní kopii zmenšit na {1} B; Windows dovolí nejméně {2} B.' -f $part.Number, $part.Desired, $minimum) }
}

function ResizePlan($r) {
  if ($r.Rebuild) {
    $image = AttachedImage ([string]$r.Path)
    if (-not $image) { Fail 'Pracovní VHDX není připojený.' }
    $disk = $image | Get-Disk
    if ((Identity $disk) -ne [string]$r.Disk.Identity) { Fail 'Připojený pracovní VHDX neodpovídá plánu.' }
    New-Item -ItemType Directory -Force -Path $r.Scratch | Out-Null
  } else { $disk = Checked $r.Disk }
  $rebuilt = 0
  # Shrinks go before growths, so each change has the room it needs.
  foreach ($part in @($r.Parts | Where-Object { [long]$_.Desired -ne [long]$_.Size } | Sort-Object { [long]$_.Desired -gt [long]$_.Size })) {
    Cancelled $r
    if ($r.Rebuild -and $part.Rebuild) { Rebuild $disk $part $r; $rebuilt++; continue }
    $p = FindPartition $disk.Number $part.Offset
    $volume = VolumeOf $p
    if (-not $volume -or [string]$volume.FileSystem -ne 'NTFS') { Fail ('Oddíl {0} není NTFS; velikost v místě mění Windows jen u NTFS.' -f $part.Number) }
    if ($r.Rebuild) { FreeEnd $disk $p $volume $part }
    Resize-Partition -DiskNumber $disk.Number -PartitionNumber $p.PartitionNumber -Size ([long]$part.Desired)
  }
  foreach ($part in @($r.NewParts)) {
    if (-not $part) { continue }
    Cancelled $r
    if ([string]$disk.PartitionStyle -eq 'GPT') { $new = New-Partition -DiskNumber $disk.Number -Offset ([long]$part.Offset) -Size ([long]$part.Desired) -GptType ('{' + $BasicData + '}') }
    else { $new = New-Partition -DiskNumber $disk.Number -Offset ([long]$part.Offset) -Size ([long]$part.Desired) -MbrType $(if ($part.FileSystem -eq 'FAT32') { 'FAT32' } else { 'IFS' }) }
    Format-Volume -Partition $new -FileSystem ([string]$part.FileSystem) -Confirm:$false -Force | Out-Null
  }
  Cancelled $r
  $result = Result $disk
  if ($r.Rebuild) {
    $result.Disk = Info (Get-Disk -Number $disk.Number)
    $result.Note = if ($rebuilt -gt 0) { 'Přestavěné oddíly FAT32/exFAT mají nový souborový systém; všechny soubory prošly kontrolou SHA-256.' } else { '' }
  }
  $result
}

function Health($r) {
  $lines = @()
  $physical = Get-PhysicalDisk | Where-Object { [string]$_.DeviceId -eq [string]$r.Number } | Select-Object -First 1
  if (-not $physical) { return ,$lines }
  $lines += 'Stav disku podle Windows: {0}; provoz: {1}' -f $physical.HealthStatus, (@($physical.OperationalStatus) -join ', ')
  $counter = $physical | Get-StorageReliabilityCounter -ErrorAction SilentlyContinue
  if ($counter) {
    if ($null -ne $counter.ReadErrorsTotal) { $lines += 'Chyby čtení celkem: {0} (neopravené: {1})' -f $counter.ReadErrorsTotal, $counter.ReadErrorsUncorrected }
    if ($null -ne $counter.Temperature) { $lines += 'Teplota: {0} °C (nejvýše {1} °C)' -f $counter.Temperature, $counter.TemperatureMax }
    if ($null -ne $counter.Wear) { $lines += 'Opotřebení: {0} %' -f $counter.Wear }
    if ($null -ne $counter.PowerOnHours) { $lines += 'Doba provozu: {0} h' -f $counter.PowerOnHours }
  }
  ,$lines
}

try {
  $r = [IO.File]::ReadAllText($Request, [Text.Encoding]::UTF8) | ConvertFrom-Json
  $answer = $null
  switch ($Action) {
    'List' { $answer = @(Get-Disk | Sort-Object Number | ForEach-Object { Info $_ }) }
    'Dashboard' {
      $answer = @(Get-Disk | Sort-Object Number | ForEach-Object {
        $info = Info $_
        $info.UsedBytes = [long]$_.AllocatedSize; $info.FreeBytes = [long]$_.Size - [long]$_.AllocatedSize
        $info })
    }
    'Layout' { $answer = Layout (Checked $r) }
    'Volumes' {
      $disk = Checked $r
      $answer = @(Get-Partition -DiskNumber $disk.Number -ErrorAction SilentlyContinue | ForEach-Object { $_.AccessPaths } | Where-Object { $_ -like '\\?\Volume{*}\' })
    }
    'Offline' {
      $disk = Checked $r
      if (-not $disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $true }
      if ($r.Source -and -not $disk.IsReadOnly) { Set-Disk -Number $disk.Number -IsReadOnly $true }
    }
    'RestoreSource' {
      $disk = Checked $r
      Set-Disk -Number $disk.Number -IsReadOnly ([bool]$r.ReadOnly)
      Set-Disk -Number $disk.Number -IsOffline ([bool]$r.Offline)
    }
    'CreateVhdx' {
      $path = [string]$r.Path; $size = [long]$r.Size
      if (Test-Path -LiteralPath $path) { Fail ('Soubor už existuje: {0}' -f $path) }
      if (Get-Command New-VHD -ErrorAction SilentlyContinue) { New-VHD -Path $path -SizeBytes $size -Dynamic -LogicalSectorSizeBytes 512 | Out-Null }
      else {
        # Diskpart takes whole MiB, so the virtual disk is rounded up (its callers allow for a larger
        # one), and reads its script in UTF-16, so a path with Czech letters stays whole.
        $script = [IO.Path]::GetTempFileName()
        [IO.File]::WriteAllText($script, ('create vdisk file="{0}" maximum={1} type=expandable' -f $path, ((RoundUp $size) / $MiB)), [Text.Encoding]::Unicode)
        & diskpart.exe /s $script | Out-Null
        $code = $LASTEXITCODE
        Remove-Item -LiteralPath $script -Force
        if ($code -ne 0 -or -not (Test-Path -LiteralPath $path)) { Fail ('Diskpart nevytvořil VHDX (kód {0}).' -f $code) }
      }
      $answer = Info (Attach $path 'ReadWrite' $false)
    }
    'WorkspaceAttach' { $answer = Info (Attach ([string]$r.Path) 'ReadWrite' $false) }
    'WorkspaceLayout' {
      $disk = Attach ([string]$r.Path) 'ReadWrite' $false
      $answer = Layout $disk
      $answer.Disk = Info $disk
    }
    'Mount' { $answer = Info (Attach ([string]$r.Path) 'ReadOnly' $true) }
    'Dismount' { if (AttachedImage ([string]$r.Path)) { Dismount-DiskImage -ImagePath ([string]$r.Path) | Out-Null } }
    'ResizePlan' { $answer = ResizePlan $r }
    'Health' { $answer = Health $r }
    default { Fail ('Neznámá akce: {0}' -f $Action) }
  }
  if ($null -ne $answer) { [Console]::Out.Write((ConvertTo-Json -InputObject $answer -Depth 8 -Compress)) }
  exit 0
} catch {
  [Console]::Error.Write(('{0}: {1}' -f $Action, $_.Exception.Message))
  exit 1
}
