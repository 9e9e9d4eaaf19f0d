/*
 * Code-behind helpers that style preset cards, start a preset run, switch system animation
 * settings and run the tweaks themselves as PowerShell scripts or plain processes. RunPS and
 * RunCommand start the child process in one of two modes: elevated through the "runas" verb, where
 * only the exit code comes back, or non-elevated with stdout and stderr captured. CleanDirs,
 * StopXboxSvcs and StopHeavyProcs build scripts for RunPS. DoPS and DoCMD wrap a single tweak:
 * they gate it on C(check) and on admin rights, run it, and record the result in the caller's
 * applied and skipped lists and in the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using Velopack;

namespace GalvaZa;

public partial class OptimizationWindow : Window
{
    private void StyleCard(string name, bool on)
    {
        // If BTN finds no button for the name, the card is left untouched.
        var b = BTN(name); if (b == null) return;
        // The gold palette is used only when pro access exists and free mode is off; every other
        // case gets the green palette.
        var isUnlockedProMode = !_isFreeModeActive && _hasProAccess;
        // A guest preview needs both conditions: there is no pro access, and the name is one of
        // the four listed preset buttons.
        var isGuestPreview = !_hasProAccess && name is "StreamingPresetButton" or "CompetitiveGamingPresetButton" or "FpsMaxPresetButton" or "LowLatencyPresetButton";
        var accent = isUnlockedProMode ? "#FFC857" : "#00E676";
        var active = isUnlockedProMode ? "#1A1204" : "#0A1A0E";
        var previewBorder = isUnlockedProMode ? "#6D4B12" : "#2A1C05";
        var previewBackground = isUnlockedProMode ? "#120C03" : "#090704";

        // A selected card gets the accent border. An unselected guest-preview card gets the
        // preview border, and any other card gets the dark default; the background below follows
        // the same three-way choice.
        b.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(on ? accent : (isGuestPreview ? previewBorder : "#141414")));
        b.BorderThickness = new Thickness(on ? 2 : 1);
        b.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(on ? active : (isGuestPreview ? previewBackground : "#070707")));
        b.Opacity = isGuestPreview ? 0.96 : 1;
    }

    private void ApplyPresetButton_Click(object sender, RoutedEventArgs e)
    {
        // The pro gate runs before the empty-selection check, so a pro preset without access stops
        // here before any dialog about missing selection.
        if (IsProPreset(selectedPreset) && !EnsureProAccess($"{selectedPreset} preset"))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedPreset))
        {
            ShowDialog("No Profile Selected", "AlsaNo cannot apply a preset yet.", "Select a profile first.");
            return;
        }

        _pendingOptimizationRunTitle = $"Applying preset: {selectedPreset}";
        _pendingOptimizationRunHint = "AlsaNo is applying the selected preset and executing each checked tweak in sequence. The rest of the window is temporarily locked until the preset finishes.";

        // OptimizeSelected_Click performs the actual run. Afterwards the selection is cleared and
        // the card styles are refreshed.
        AddLog($"Applying preset: {selectedPreset}");
        OptimizeSelected_Click(sender, e);
        selectedPreset = string.Empty;
        UpdatePresetCardStyles();
    }

    private void ShowDialog(string header, string sub, string msg)
    {
        // Setting Owner keeps the dialog tied to this window, and ShowDialog blocks until the user
        // closes it.
        var dialog = new BoostDialogWindow("AlsaNo", header, sub, msg)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    private bool IsAdministrator()
    {
        // The identity is disposed when the method returns; only membership in the built-in
        // Administrators role is tested.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private void BroadcastSettingChange(string area = "WindowMetrics")
    {
        try
        {
            // WM_SETTINGCHANGE is broadcast to all top-level windows with the area name as the
            // lParam string. The 1000 ms timeout keeps an unresponsive window from stalling the
            // call, and the result plus any exception are discarded.
            _ = SendMessageTimeout(new IntPtr(HWND_BROADCAST), WM_SETTINGCHANGE, IntPtr.Zero, area, 0x0002, 1000, out _);
        }
        catch { }
    }

    private void ApplyAnimationsSetting(bool enable)
    {
        try
        {
            var flags = 0x1 | 0x2;
            nint off = IntPtr.Zero;
            nint on = new IntPtr(1);
            // ANIMATIONINFO must carry its own marshalled size in cbSize; iMinAnimate is 1 or 0 to
            // match the requested state.
            var animationInfo = new ANIMATIONINFO { cbSize = (uint)Marshal.SizeOf(typeof(ANIMATIONINFO)), iMinAnimate = enable ? 1 : 0 };

            SystemParametersInfo(SPI_SETANIMATION, (uint)Marshal.SizeOf(animationInfo), ref animationInfo, (uint)flags);
            // These SPI_SET calls take the on/off value in the pointer-sized argument. Their
            // return values are ignored, so one failure does not stop the rest.
            SystemParametersInfo(SPI_SETCLIENTAREAANIMATION, 0, enable ? on : off, (uint)flags);
            SystemParametersInfo(SPI_SETMENUANIMATION, 0, enable ? on : off, (uint)flags);
            SystemParametersInfo(SPI_SETCOMBOBOXANIMATION, 0, enable ? on : off, (uint)flags);
            SystemParametersInfo(SPI_SETLISTBOXSMOOTHSCROLLING, 0, enable ? on : off, (uint)flags);
            SystemParametersInfo(SPI_SETSELECTIONFADE, 0, enable ? on : off, (uint)flags);
            SystemParametersInfo(SPI_SETTOOLTIPANIMATION, 0, enable ? on : off, (uint)flags);
            // Unlike the calls above, the drag-full-windows setting takes its value in uiParam
            // rather than in the pointer argument.
            SystemParametersInfo(SPI_SETDRAGFULLWINDOWS, (uint)(enable ? 1 : 0), IntPtr.Zero, (uint)flags);
            BroadcastSettingChange();
        }
        catch { }
    }

    private Tuple<bool, string> RunPS(string script, bool admin)
    {
        var tempScript = string.Empty;

        try
        {
            // A GUID name gives each run its own temp file. -File with -ExecutionPolicy Bypass
            // lets the script run without changing the machine's execution policy.
            tempScript = Path.Combine(Path.GetTempPath(), $"AlsaNo_{Guid.NewGuid():N}.ps1");
            File.WriteAllText(tempScript, script);

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{tempScript}\"",
                CreateNoWindow = true
            };

            if (admin)
            {
                // The runas verb requires UseShellExecute, and shell execution cannot redirect
                // output, so the elevated path can report only the exit code.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
            }
            else
            {
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
            }

            using var process = Process.Start(psi);
            if (process == null)
            {
                return Tuple.Create(false, "Unable to start PowerShell.");
            }

            if (!admin)
            {
                // Both pipes are drained at once, before WaitForExit, so the child never blocks
                // writing into a full pipe while the other one is being read.
                var stderrTask = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                var stderr = stderrTask.Result;
                process.WaitForExit();
                TryDel(tempScript);
                // On success the caller gets stdout. On failure it gets stderr, or stdout when
                // stderr is blank.
                return process.ExitCode == 0 ? Tuple.Create(true, stdout) : Tuple.Create(false, string.IsNullOrWhiteSpace(stderr) ? stdout : stderr);
            }

            process.WaitForExit();
            TryDel(tempScript);
            return Tuple.Create(process.ExitCode == 0, $"Exit code: {process.ExitCode}");
        }
        catch (Exception ex)
        {
            TryDel(tempScript);
            return Tuple.Create(false, ex.Message);
        }
    }

    /// <summary>
    /// Mirrors RunPS without a temp file. Here the non-elevated result text is stderr whenever that
    /// is non-blank, even if the exit code is 0.
    /// </summary>
    private Tuple<bool, string> RunCommand(string file, string args, bool admin)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                CreateNoWindow = true
            };

            if (admin)
            {
                psi.UseShellExecute = true;
                psi.Verb = "runas";
            }
            else
            {
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
            }

            using var process = Process.Start(psi);
            if (process == null)
            {
                return Tuple.Create(false, "Unable to start process.");
            }

            if (!admin)
            {
                var stderrTask = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                var stderr = stderrTask.Result;
                process.WaitForExit();
                return Tuple.Create(process.ExitCode == 0, string.IsNullOrWhiteSpace(stderr) ? stdout : stderr);
            }

            process.WaitForExit();
            return Tuple.Create(process.ExitCode == 0, $"Exit code: {process.ExitCode}");
        }
        catch (Exception ex)
        {
            return Tuple.Create(false, ex.Message);
        }
    }

    /// <summary>
    /// Best-effort delete: blank paths, missing files and any IO error are all ignored.
    /// </summary>
    private void TryDel(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    private Tuple<bool, string> CleanDirs(string[] paths, bool admin)
    {
        // Each path becomes a PowerShell single-quoted literal with embedded quotes doubled, so
        // C:\a'b becomes 'C:\a''b'.
        var quoted = string.Join(",", paths.Select(p => "'" + p.Replace("'", "''") + "'"));
        // The doubled braces are C# escapes for literal braces. $d goes up once per enumerated
        // item after Remove-Item is called, and its final value is the script's stdout.
        return RunPS($"$d=0;$paths=@({quoted});foreach($p in $paths){{if(Test-Path $p){{Get-ChildItem -Path $p -Force -Recurse -EA SilentlyContinue|ForEach-Object{{try{{Remove-Item $_.FullName -Force -Recurse -EA SilentlyContinue;$d++}}catch{{}}}}}}}};Write-Output $d", admin);
    }

    private Tuple<bool, string> StopXboxSvcs(bool admin)
    {
        // Three services are stopped and set to Disabled; the fourth is stopped but set to Manual
        // instead. Errors are silenced per service, so a missing service does not fail the script.
        return RunPS("'XblAuthManager','XblGameSave','XboxGipSvc'|ForEach-Object{Stop-Service -Name $_ -Force -EA SilentlyContinue;Set-Service -Name $_ -StartupType Disabled -EA SilentlyContinue};Stop-Service -Name XboxNetApiSvc -Force -EA SilentlyContinue;Set-Service -Name XboxNetApiSvc -StartupType Manual -EA SilentlyContinue", admin);
    }

    private Tuple<bool, string> StopHeavyProcs(bool admin)
    {
        // A process is force-stopped when its name matches any listed fragment under a
        // case-insensitive -like wildcard; for example, a name containing "Teams" anywhere
        // matches. The escaped quotes make "*$_*" expand to the fragment inside PowerShell.
        return RunPS("$t='Discord','Spotify','OneDrive','Teams','SteamWebHelper','EpicGamesLauncher','AdobeIPCBroker','CreativeCloud','MicrosoftEdge','Slack','Skype','GoogleDriveFS','Dropbox';Get-Process -EA SilentlyContinue|Where-Object{$n=$_.ProcessName;$t|Where-Object{$n -like \"*$_*\"}}|Stop-Process -Force -EA SilentlyContinue", admin);
    }

    private bool DoPS(string check, string script, bool adminRequired, string appliedText, string category, List<string> applied, List<string> skipped, string? undoScript = null, Action? side = null)
    {
        // If C(check) returns false, nothing runs and neither list is touched.
        if (!C(check))
        {
            return false;
        }

        var isAdmin = IsAdministrator();
        // The admin check happens before anything runs, so an admin-only tweak in a non-elevated
        // session is recorded as skipped with a suffix and never started.
        if (adminRequired && !isAdmin)
        {
            skipped.Add($"{appliedText} (requires admin)");
            AddLog($"Skipped: {appliedText} (requires admin)");
            return false;
        }

        // adminRequired also chooses RunPS's elevated mode, so output is captured only for tweaks
        // that do not need admin.
        var result = RunPS(script, adminRequired);
        if (!result.Item1)
        {
            skipped.Add(appliedText);
            AddLog($"Skipped: {appliedText}");
            return false;
        }

        applied.Add(appliedText);
        AddLog($"Applied: {appliedText}");

        if (!string.IsNullOrWhiteSpace(undoScript))
        {
            // With an undo script, the side action is handed to AddUndo together with it. Without
            // one, the side action runs immediately, and only after a successful run.
            AddUndo(appliedText, category, undoScript, adminRequired, side);
        }
        else
        {
            side?.Invoke();
        }

        return true;
    }

    /// <summary>
    /// Same gating and recording as DoPS, but through RunCommand, with no undo registration and no
    /// side action.
    /// </summary>
    private bool DoCMD(string check, string file, string args, bool adminRequired, string appliedText, string category, List<string> applied, List<string> skipped)
    {
        if (!C(check))
        {
            return false;
        }

        var isAdmin = IsAdministrator();
        if (adminRequired && !isAdmin)
        {
            skipped.Add($"{appliedText} (requires admin)");
            AddLog($"Skipped: {appliedText} (requires admin)");
            return false;
        }

        var result = RunCommand(file, args, adminRequired);
        if (!result.Item1)
        {
            skipped.Add(appliedText);
            AddLog($"Skipped: {appliedText}");
            return false;
        }

        applied.Add(appliedText);
        AddLog($"Applied: {appliedText}");
        return true;
    }

    private void AddApplied(List<string> applied, string text)
    {
        // Records the text in the caller's list and logs it with the same "Applied:" prefix that
        // DoPS and DoCMD use.
        applied.Add(text);
        AddLog($"Applied: {text}");
    }

    private void AddSkipped(List<string> skipped, string text)
    {
        // Skipped counterpart of AddApplied, logged with the "Skipped:" prefix.
        skipped.Add(text);
        AddLog($"Skipped: {text}");
    }
}
