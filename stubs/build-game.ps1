# Stand-in for the port's build pipeline, scripts/build-game.ps1 (the recompiler is not rebuilt
# here). It speaks the progress protocol the launcher reads, copies the disc image, writes
# placeholders for the patched executable, puts a copy of the game stand-in (ps2run.exe beside
# this script) in the build folder, and writes the chosen patch sections to patches.txt.
param([string]$Iso, [switch]$Faster, [string]$Pnach, [string]$Sections)

$root = Split-Path -Parent $PSScriptRoot
$game = Get-Content -Raw (Join-Path $root 'game/game.json') | ConvertFrom-Json
$recomp = Join-Path $root 'work/recomp'
$gameDir = Join-Path $recomp "games/$($game.name)"
$native = Join-Path $recomp "build/native-$($game.name)"

function Fail([string]$text) { Write-Output "error: $text"; exit 1 }
function Pause { Start-Sleep -Milliseconds 400 }

Write-Output "@stage tools"
Write-Output "build-game: $($game.title) ($($game.serial))"
if (-not $Iso -or -not (Test-Path -LiteralPath $Iso -PathType Leaf)) { Fail "the disc image is missing: $Iso" }
New-Item -ItemType Directory -Force -Path $gameDir, $native | Out-Null
$disc = Join-Path $gameDir 'disc.iso'
# A rebuild from the installed copy keeps that copy as it is.
if ([IO.Path]::GetFullPath($Iso) -ne [IO.Path]::GetFullPath($disc)) {
    $from = [IO.File]::OpenRead($Iso)
    $to = [IO.File]::Create($disc)
    $buffer = New-Object byte[] (4MB)
    $got = 0
    while (($read = $from.Read($buffer, 0, $buffer.Length)) -gt 0) {
        $to.Write($buffer, 0, $read)
        $got += $read
        Write-Output "@app download $got $($from.Length)"
        Start-Sleep -Milliseconds 100
    }
    $to.Dispose(); $from.Dispose()
}
Pause

Write-Output "@stage setup"
$patches = Join-Path $gameDir 'patches.txt'
$chosen = @($Sections -split '\|' | Where-Object { $_.Trim() } | ForEach-Object { $_.Trim() })
if ($Pnach -and $chosen.Count -gt 0) {
    if (-not (Test-Path -LiteralPath $Pnach)) { Fail "the patch file is missing: $Pnach" }
    $lines = @{}
    $current = $null
    foreach ($line in Get-Content -LiteralPath $Pnach) {
        $t = $line.Trim()
        if ($t -match '^\[(.*)\]$') { $current = $matches[1].Trim(); $lines[$current] = @() }
        elseif ($current -and $t -match '^patch\s*=') { $lines[$current] += $t }
    }
    $out = @()
    foreach ($name in $chosen) {
        if (-not $lines.ContainsKey($name)) { Fail "no section [$name] in $Pnach" }
        Write-Output "build-game: patch section $name ($($lines[$name].Count) lines)"
        $out += "# $name"
        $out += $lines[$name]
    }
    Set-Content -LiteralPath $patches -Value $out
} elseif (Test-Path -LiteralPath $patches) {
    Remove-Item -LiteralPath $patches
    Write-Output "build-game: no patch sections"
}
Pause

Write-Output "@stage port"
$steps = 'reading the disc', 'unpacking the executable', 'translating the code', 'exploring the game', 'vector units', 'compiling'
for ($i = 1; $i -le 6; $i++) {
    Write-Output "== [$i/6] $($steps[$i - 1])"
    if ($i -eq 4) {
        for ($r = 1; $r -le 3; $r++) { Write-Output "[port] testing round $r of at most 3"; Pause }
    }
    if ($i -eq 5 -and $Faster) {
        $vu1 = Join-Path $gameDir 'vu1'
        foreach ($program in Get-ChildItem -Path $vu1 -Filter *.bin -ErrorAction SilentlyContinue) {
            Write-Output "build-game: building in $($program.Name)"
        }
    }
    Pause
}
New-Item -ItemType Directory -Force -Path (Join-Path $gameDir 'patched') | Out-Null
Set-Content -LiteralPath (Join-Path $gameDir "patched/$($game.elf)") -Value "placeholder for the patched $($game.elf)"
$exe = Join-Path $native 'ps2run.exe'
Copy-Item -LiteralPath (Join-Path $PSScriptRoot 'ps2run.exe') -Destination $exe -Force
# The new runner holds every recorded vu1 program, so it is stamped newer than all of them.
(Get-Item -LiteralPath $exe).LastWriteTimeUtc = [DateTime]::UtcNow
if ($IsLinux) { chmod +x $exe }
New-Item -ItemType File -Force -Path (Join-Path $recomp '.spyro-prepared') | Out-Null

Write-Output "@stage play"
Write-Output "build-game: done"
exit 0
