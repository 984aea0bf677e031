/*
 * Compile-time settings for the desktop host: protocol and app version, data folder name, app id,
 * executable paths, service name, remote base paths, default settings JSON, a catalog of known
 * applications, tray translations and a PowerShell discovery script. Every value is a constant or
 * a static readonly flag, so other classes read them directly and nothing here changes at run
 * time. The catalog and the discovery script work as a pair: the script reports installed programs
 * by name, path and package identifier, which the catalog's names and identifiers can then be
 * matched against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace PrireTro.Desktop
{
  internal static class Build
  {
    internal const int ProtocolVersion = 1;
    internal const string DataName = "PrireTro";
    internal const string AppId = "com.priretro.desktop";
    internal const string Version = "1.0.0";
    /// <summary>
    /// Both executable paths are fixed absolute strings and are not resolved relative to the
    /// running process or its install folder.
    /// </summary>
    internal const string MainExecutable = @"D:\Projects\obrozo_linker\apps\tauri\src-tauri\target\release\PrireTro.exe";
    internal const string DebugExecutable = @"D:\Projects\obrozo_linker\apps\tauri\src-tauri\target\debug\priretro-desktop.exe";
    internal const string ServiceName = "PrireTroProxy";
    internal const string UpdateBase = "https://priretro-static.oss-cn-hongkong.aliyuncs.com/assets/priretro/prod";
    /// <summary>
    /// EngineBase repeats UpdateBase with one extra path segment, so changing one base does not
    /// change the other.
    /// </summary>
    internal const string EngineBase = "https://priretro-static.oss-cn-hongkong.aliyuncs.com/assets/priretro/prod/priretro-engine";
    /// <summary>
    /// Default settings JSON with four keys; the bypass list is semicolon-separated wildcard
    /// patterns covering localhost, loopback and private ranges. The 172 block is written as
    /// sixteen separate entries, one per second octet from 16 to 31, because each pattern matches
    /// text and cannot express a numeric range.
    /// </summary>
    internal const string DefaultSettings = "{\"launchAtLogin\":false,\"minimizeOnClose\":true,\"connectionNotifications\":false,\"proxyBypassList\":\"localhost;127.*;192.168.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*\"}";
    /// <summary>
    /// JSON array of catalog entries, each with a display name, lowercase alternative names and
    /// package or bundle identifiers; entries with an empty identifiers array can match only by
    /// name. Packaged apps reach the discovery output only if their package name passes the
    /// script's own regex filter, which is a separate list, so adding an entry here does not widen
    /// that filter.
    /// </summary>
    internal const string ApplicationCatalog = "[{\"name\":\"Gemini\",\"names\":[\"gemini\",\"google gemini\"],\"identifiers\":[\"com.google.gemini.windows\"]},{\"name\":\"ChatGPT\",\"names\":[\"chatgpt\",\"chatgpt desktop\"],\"identifiers\":[\"com.openai.chat\",\"com.openai.chatgpt\",\"openai.chatgpt\",\"openai.chatgpt-desktop\"]},{\"name\":\"Codex\",\"names\":[\"codex\",\"openai codex\"],\"identifiers\":[\"com.openai.codex\",\"openai.codex\",\"openai.codex_2p2nqsd0c76g0\"]},{\"name\":\"Claude\",\"names\":[\"claude\",\"claude desktop\"],\"identifiers\":[\"anthropic.claude\",\"com.anthropic.claudefordesktop\",\"com.anthropic.claude\",\"claude\"]},{\"name\":\"Anthropic\",\"names\":[\"anthropic desktop\"],\"identifiers\":[\"com.anthropic.desktop\"]},{\"name\":\"Cursor\",\"names\":[\"cursor\",\"cursor ai ide\"],\"identifiers\":[\"com.todesktop.230313mzl4w4u92\"]},{\"name\":\"Antigravity\",\"names\":[\"antigravity\",\"google antigravity\"],\"identifiers\":[]},{\"name\":\"Grok Bot\",\"names\":[\"grok bot\",\"grokbot\"],\"identifiers\":[]},{\"name\":\"Grok\",\"names\":[\"grok\",\"grok ai\"],\"identifiers\":[\"com.x.ai.grok\",\"x.ai.grok\"]},{\"name\":\"Manus\",\"names\":[\"manus\",\"manus ai\"],\"identifiers\":[\"com.manus.desktop\"]},{\"name\":\"Midjourney\",\"names\":[\"midjourney\",\"midjourney desktop\"],\"identifiers\":[\"com.midjourney.desktop\"]},{\"name\":\"Muse\",\"names\":[\"muse\",\"muse ai\"],\"identifiers\":[\"com.muse.ai\"]},{\"name\":\"Windsurf\",\"names\":[\"windsurf\",\"windsurf editor\"],\"identifiers\":[\"com.codeium.windsurf\",\"com.exafunction.windsurf\"]},{\"name\":\"Trae\",\"names\":[\"trae\",\"trae cn\"],\"identifiers\":[\"trae\",\"com.trae.app\",\"com.trae.app.cn\"]},{\"name\":\"Cherry Studio\",\"names\":[\"cherry studio\",\"cherrystudio\"],\"identifiers\":[\"com.kangfenmao.cherry-studio\"]},{\"name\":\"Chatbox\",\"names\":[\"chatbox\",\"chatbox ai\"],\"identifiers\":[\"xyz.chatboxapp.app\"]},{\"name\":\"LM Studio\",\"names\":[\"lm studio\",\"lmstudio\"],\"identifiers\":[\"ai.elementlabs.lmstudio\"]},{\"name\":\"Ollama\",\"names\":[\"ollama\",\"ollama app\"],\"identifiers\":[\"com.electron.ollama\",\"com.ollama.ollama\"]},{\"name\":\"Jan\",\"names\":[\"jan\"],\"identifiers\":[\"jan\",\"com.jan.ai\"]},{\"name\":\"Perplexity\",\"names\":[\"perplexity\",\"perplexity ai\"],\"identifiers\":[\"ai.perplexity.mac\"]},{\"name\":\"Poe\",\"names\":[\"poe\"],\"identifiers\":[\"com.quora.poe\"]}]";
    /// <summary>
    /// JSON object keyed by four language codes, each mapping the same source-text keys to display
    /// text. A key with a "::" suffix adds a context tag so identical text can be translated
    /// differently per use, and brace placeholders such as {status} stay literal in every language.
    /// </summary>
    internal const string Translations = "{\"zh\":{\"显示\":\"显示\",\"退出\":\"退出\",\"已连接\":\"已连接\",\"未连接\":\"未连接\",\"正在连接\":\"正在连接\",\"正在断开\":\"正在断开\",\"连接失败\":\"连接失败\",\"连接专线\":\"连接专线\",\"灵客 AI加速器::托盘品牌\":\"灵客 AI加速器\",\"连接专线：{status}::托盘\":\"连接专线：{status}\",\"专线：{line}::托盘\":\"专线：{line}\",\"未知::托盘状态\":\"未知\",\"打开主界面::托盘菜单\":\"打开主界面\",\"打开日志目录::托盘菜单\":\"打开日志目录\",\"开发诊断::托盘菜单\":\"开发诊断\",\"断开连接\":\"断开连接\",\"窗口置顶\":\"窗口置顶\",\"系统代理\":\"系统代理\"},\"en\":{\"显示\":\"Show\",\"退出\":\"Quit\",\"已连接\":\"Connected\",\"未连接\":\"Not connected\",\"正在连接\":\"Connecting now\",\"正在断开\":\"Disconnecting now\",\"连接失败\":\"Connection failed\",\"连接专线\":\"Connect to dedicated line\",\"灵客 AI加速器::托盘品牌\":\"AI LINKER\",\"连接专线：{status}::托盘\":\"Dedicated line: {status}\",\"专线：{line}::托盘\":\"Line: {line}\",\"未知::托盘状态\":\"Unknown\",\"打开主界面::托盘菜单\":\"Open main window\",\"打开日志目录::托盘菜单\":\"Open logs folder\",\"开发诊断::托盘菜单\":\"Developer diagnostics\",\"断开连接\":\"Disconnect\",\"窗口置顶\":\"Keep window on top\",\"系统代理\":\"System Proxy\"},\"ja\":{\"显示\":\"表示\",\"退出\":\"終了\",\"已连接\":\"接続済み\",\"未连接\":\"未接続\",\"正在连接\":\"接続中\",\"正在断开\":\"切断中\",\"连接失败\":\"接続に失敗しました\",\"连接专线\":\"専用回線に接続\",\"灵客 AI加速器::托盘品牌\":\"AI LINKER\",\"连接专线：{status}::托盘\":\"専用回線：{status}\",\"专线：{line}::托盘\":\"回線：{line}\",\"未知::托盘状态\":\"不明\",\"打开主界面::托盘菜单\":\"メイン画面を開く\",\"打开日志目录::托盘菜单\":\"ログフォルダーを開く\",\"开发诊断::托盘菜单\":\"開発者向け診断\",\"断开连接\":\"切断\",\"窗口置顶\":\"常に最前面に表示\",\"系统代理\":\"システムプロキシ\"},\"ru\":{\"显示\":\"Показать\",\"退出\":\"Выйти\",\"已连接\":\"Подключено\",\"未连接\":\"Не подключено\",\"正在连接\":\"Подключение\",\"正在断开\":\"Отключение\",\"连接失败\":\"Не удалось подключиться\",\"连接专线\":\"Подключиться к выделенной линии\",\"灵客 AI加速器::托盘品牌\":\"AI LINKER\",\"连接专线：{status}::托盘\":\"Выделенная линия: {status}\",\"专线：{line}::托盘\":\"Линия: {line}\",\"未知::托盘状态\":\"Неизвестно\",\"打开主界面::托盘菜单\":\"Открыть главное окно\",\"打开日志目录::托盘菜单\":\"Открыть папку журналов\",\"开发诊断::托盘菜单\":\"Диагностика для разработчиков\",\"断开连接\":\"Отключить\",\"窗口置顶\":\"Поверх всех окон\",\"系统代理\":\"Системный прокси\"}}";
    /// <summary>
    /// PowerShell script that writes one compact JSON object: items, an incomplete flag and a count
    /// of sources read. Stop as the error preference turns failures into caught errors that set
    /// incomplete; a missing registry key or folder is skipped without counting or flagging, so
    /// sources ranges from 0 to 9 (four uninstall keys, four shortcut folders, one package query).
    /// For registry entries a quoted icon path keeps only the quoted part, otherwise a trailing
    /// icon index is cut, so app.exe,0 becomes app.exe. Output is UTF-8 without a byte-order mark,
    /// and @() keeps items an array even with zero or one entry.
    /// </summary>
    internal const string DiscoveryScript = @"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)
$items = New-Object 'System.Collections.Generic.List[object]'
$partial = $false
$sources = 0
$keys = @(
  'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall',
  'HKCU:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall',
  'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall',
  'HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall'
)
foreach ($key in $keys) {
  try {
    if (!(Test-Path -LiteralPath $key)) { continue }
    foreach ($entry in (Get-ItemProperty -Path ($key + '\*') -ErrorAction Stop)) {
      if (!$entry.DisplayName) { continue }
      $targetPath = [Environment]::ExpandEnvironmentVariables([string]$entry.DisplayIcon)
      if ($targetPath -match '^""([^""]+)""') { $targetPath = $Matches[1] }
      else { $targetPath = $targetPath -replace ',\s*-?\d+$', '' }
      $items.Add(@{ name = [string]$entry.DisplayName; path = $targetPath; location = [Environment]::ExpandEnvironmentVariables([string]$entry.InstallLocation) })
    }
    $sources++
  } catch { $partial = $true }
}
$shortcutRoots = @(
  [Environment]::GetFolderPath('Programs'),
  [Environment]::GetFolderPath('CommonPrograms'),
  [Environment]::GetFolderPath('DesktopDirectory'),
  [Environment]::GetFolderPath('CommonDesktopDirectory')
)
try {
  $wsh = New-Object -ComObject WScript.Shell
  foreach ($root in $shortcutRoots) {
    if (!$root -or !(Test-Path -LiteralPath $root)) { continue }
    try {
      foreach ($link in (Get-ChildItem -LiteralPath $root -Filter '*.lnk' -Recurse -File -ErrorAction Stop)) {
        try {
          $shortcut = $wsh.CreateShortcut($link.FullName)
          $items.Add(@{ name = $link.BaseName; path = [Environment]::ExpandEnvironmentVariables($shortcut.TargetPath); location = [string]$shortcut.WorkingDirectory })
        } catch { $partial = $true }
      }
      $sources++
    } catch { $partial = $true }
  }
  [Runtime.InteropServices.Marshal]::FinalReleaseComObject($wsh) | Out-Null
} catch { $partial = $true }
try {
  # Current user only: no elevation and no access to other users' packages.
  foreach ($package in (Get-AppxPackage -ErrorAction Stop)) {
    if ($package.Name -notmatch '(?i)antigravity|gemini|grok|manus|midjourney|anthropic|muse|chatgpt|codex|claude|cursor|windsurf|trae|cherry|chatbox|lmstudio|ollama|perplexity|quora') { continue }
    try {
      $manifest = Get-AppxPackageManifest -Package $package.PackageFullName -ErrorAction Stop
      # Codex Store package's user-facing desktop application is named ChatGPT.exe;
      # its internal command runner is grouped underneath this desktop entry later.
      $isCodex = $package.Name -match '(?i)codex'
      foreach ($entry in $manifest.SelectNodes(""//*[local-name()='Application']"")) {
        $exe = [string]$entry.Executable
        if (!$exe -or $exe -match '\$') { continue }
        if ($isCodex -and [IO.Path]::GetFileName($exe) -notmatch '(?i)^ChatGPT\.exe$') { continue }
        $items.Add(@{ name = [string]$package.Name; path = (Join-Path $package.InstallLocation $exe); identifier = [string]$package.Name; packaged = $true })
      }
    } catch { $partial = $true }
  }
  $sources++
} catch { $partial = $true }
@{ items = @($items.ToArray()); incomplete = $partial; sources = $sources } | ConvertTo-Json -Depth 4 -Compress
";
    /// <summary>
    /// When true, BusinessHttp writes a summary of each response's path, status and business code
    /// into the logs folder.
    /// </summary>
    internal static readonly bool Source;
    internal static readonly bool Test;
  }
}
