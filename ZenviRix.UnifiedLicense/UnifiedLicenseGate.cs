using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ZenviRix.UnifiedLicense;

/// <summary>
/// Single gate for client launchers.
/// </summary>
public static class UnifiedLicenseGate
{
    public static bool EnsureAuthorized()
    {
        try
        {
            var config = LoadConfig();
            var machineCode = GetMachineCode();
            var storedState = LoadState();
            // The stored license is reused only when its machine code matches the current one
            // (case-insensitive). A state copied from another machine, or unreadable state, goes
            // straight to activation with at most the old code prefilled.
            if (storedState is not null &&
                !string.IsNullOrWhiteSpace(storedState.LicenseCode) &&
                string.Equals(storedState.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase))
            {
                var verified = Send(config, "verify.php", storedState.LicenseCode, machineCode);
                if (verified.IsSuccess)
                {
                    // A successful verify rewrites the state, which resets LastVerifiedAtUtc to
                    // now and so restarts the offline grace window; it also refreshes the
                    // server-side grace days and expiry.
                    SaveState(CreateState(storedState.LicenseCode, machineCode, verified));
                    return GrantAccess();
                }
                // Only a transport failure (HTTP error status, timeout, network or JSON parse
                // error) falls back to the offline grace period; a business rejection such as
                // "expired" or "machine_mismatch" always goes to the activation dialog, even
                // within grace.
                if (verified.IsTransportFailure && IsOfflineValid(storedState, config.OfflineGraceDays))
                {
                    return GrantAccess();
                }
                return ShowActivation(config, machineCode, storedState.LicenseCode, verified.DisplayMessage);
            }

            // Reached with no state, a blank stored code, or a machine code mismatch.
            return ShowActivation(config, machineCode, storedState?.LicenseCode ?? string.Empty, string.Empty);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "授权模块初始化失败，软件无法启动。\r\n\r\n" + SafeMessage(ex),
                "示例统一授权",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }
    }

    private static bool ShowActivation(
        UnifiedLicenseConfig config,
        string machineCode,
        string licenseCode,
        string initialMessage)
    {
        using var form = new ActivationForm(
            config.ProductName,
            machineCode,
            licenseCode,
            initialMessage);

        while (true)
        {
            // ShowDialog is called again on the same form after a failed attempt, so the previous
            // DialogResult must be cleared and the code field refocused first.
            form.PrepareForDisplay();
            if (form.ShowDialog() != DialogResult.OK)
            {
                return false;
            }

            // The code is trimmed and upper-cased again even though the text box forces upper
            // case, because pasted text may carry surrounding whitespace.
            var normalizedCode = form.LicenseCode.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizedCode))
            {
                form.SetStatus("请输入授权码。", true);
                continue;
            }

            // Buttons are disabled during the blocking request; SetBusy pumps messages so the wait
            // cursor and disabled state appear before Send blocks.
            form.SetBusy(true);
            var result = Send(config, "activate.php", normalizedCode, machineCode);
            form.SetBusy(false);
            if (result.IsSuccess)
            {
                SaveState(CreateState(normalizedCode, machineCode, result));
                MessageBox.Show(
                    BuildSuccessMessage(result),
                    "授权成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return GrantAccess();
            }

            // On failure the loop shows the server message and reopens the dialog; only Cancel or
            // closing the window ends the loop with false.
            form.SetStatus(result.DisplayMessage, true);
        }
    }

    private static bool GrantAccess()
    {
        return true;
    }

    private static LicenseCheckResult Send(
        UnifiedLicenseConfig config,
        string endpoint,
        string licenseCode,
        string machineCode)
    {
        try
        {
            var url = config.ApiBase.TrimEnd('/') + "/" + endpoint;
            var payload = new
            {
                licenseCode,
                machineCode,
                productCode = config.ProductCode,
                clientVersion = ResolveClientVersion(config.ClientVersion),
                computerName = Environment.MachineName,
                userName = Environment.UserName
            };
            // Calls are synchronous on the UI thread; the 12-second HttpClient timeout bounds how
            // long the dialog can hang.
            using var response = Http.PostAsJsonAsync(url, payload, JsonOptions).GetAwaiter().GetResult();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Non-success HTTP statuses count as transport failures, so a server error still
            // allows offline grace rather than rejecting the license.
            if (!response.IsSuccessStatusCode)
            {
                return LicenseCheckResult.TransportFailure($"授权服务器返回 HTTP {(int)response.StatusCode}。");
            }

            // A body that is not valid JSON throws JsonException, which the filter below also maps
            // to a transport failure.
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            var ok = ReadBool(root, "ok");
            var message = ReadString(root, "message");
            var messageZh = ReadString(root, "messageZh");
            if (!ok)
            {
                // The server's Chinese message is preferred; otherwise the English code is mapped
                // to a local message.
                return LicenseCheckResult.BusinessFailure(
                    string.IsNullOrWhiteSpace(messageZh) ? MapMessage(message) : messageZh,
                    message);
            }

            return LicenseCheckResult.Success(
                ReadString(root, "customerName"),
                ReadString(root, "edition"),
                ReadString(root, "versionName"),
                ReadString(root, "planName"),
                ReadString(root, "expireDate"),
                ReadInt(root, "offlineGraceDays", config.OfflineGraceDays));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return LicenseCheckResult.TransportFailure("暂时无法连接授权服务器，请检查网络后重试。");
        }
    }

    private static UnifiedLicenseConfig LoadConfig()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "zenvirix_auth_config.json");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("缺少 Data/zenvirix_auth_config.json。", path);
        }

        var config = JsonSerializer.Deserialize<UnifiedLicenseConfig>(File.ReadAllText(path), JsonOptions);
        if (config is null)
        {
            throw new InvalidDataException("授权配置为空。");
        }
        // Only an absolute https URL is accepted, so license traffic is never sent over plain
        // HTTP.
        if (!Uri.TryCreate(config.ApiBase, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("授权 API 必须使用 HTTPS 地址。");
        }
        if (string.IsNullOrWhiteSpace(config.ProductCode))
        {
            throw new InvalidDataException("授权产品编码不能为空。");
        }
        // Configured grace days are limited to 0..30; 0 disables offline use when the server sends
        // no positive value.
        config.OfflineGraceDays = Math.Clamp(config.OfflineGraceDays, 0, 30);
        return config;
    }

    private static string ResolveClientVersion(string configuredVersion)
    {
        if (!string.IsNullOrWhiteSpace(configuredVersion))
        {
            return configuredVersion;
        }
        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static string GetMachineCode()
    {
        var raw = string.Empty;
        try
        {
            // The 64-bit registry view is forced so a 32-bit process reads the same MachineGuid as
            // a 64-bit one; otherwise registry redirection could yield a different machine code.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            // Windows should normally expose MachineGuid; the fallback keeps the
            // launcher usable on locked-down systems.
        }
        if (string.IsNullOrWhiteSpace(raw))
        {
            // The fallback depends on machine name, architecture and system folder, so renaming
            // the computer changes the machine code and invalidates the stored state.
            raw = $"{Environment.MachineName}|{Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")}|{Environment.SystemDirectory}";
        }

        // The raw identifier is trimmed and upper-cased before hashing so case differences in the
        // registry or fallback text give the same code; only the first 16 hex characters (64 bits)
        // of the SHA-256 are kept.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim().ToUpperInvariant())));
        return "BK-DARK-" + hash[..16];
    }

    private static LicenseState CreateState(string licenseCode, string machineCode, LicenseCheckResult result)
    {
        return new LicenseState
        {
            LicenseCode = licenseCode,
            MachineCode = machineCode,
            CustomerName = result.CustomerName,
            Edition = result.Edition,
            VersionName = result.VersionName,
            PlanName = result.PlanName,
            ExpireDate = result.ExpireDate,
            OfflineGraceDays = result.OfflineGraceDays,
            LastVerifiedAtUtc = DateTimeOffset.UtcNow
        };
    }

    private static bool IsOfflineValid(LicenseState state, int configuredGraceDays)
    {
        // A positive grace value from the server wins over the configured one; either way it is
        // clamped to 0..30. Example: state 45, config 7 gives 30; state 0, config 7 gives 7.
        var graceDays = Math.Clamp(state.OfflineGraceDays > 0 ? state.OfflineGraceDays : configuredGraceDays, 0, 30);
        // Grace is measured from the last successful online check. Verified on day 0 with 7 grace
        // days, offline launch is allowed until day 7 at the same time of day, and refused after.
        if (graceDays == 0 || state.LastVerifiedAtUtc.AddDays(graceDays) < DateTimeOffset.UtcNow)
        {
            return false;
        }
        // An empty or unparseable expiry does not block offline use; a parsed expiry blocks once
        // the local date is past it, so the expiry day itself still passes.
        return !DateTime.TryParse(state.ExpireDate, out var expiry) || expiry.Date >= DateTime.Today;
    }

    private static string StatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenviRix", "AuditSystem", "unified-license.dat");

    private static LicenseState? LoadState()
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(StatePath);
            // CurrentUser scope means the state file can only be decrypted by the same Windows
            // user; any other user, a corrupt file or bad JSON makes LoadState return null and
            // forces activation.
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenseState>(bytes, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static void SaveState(LicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        // Writing to a temp file and then moving it over the target avoids leaving a half-written
        // state file if the process stops mid-write.
        var tmp = StatePath + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, StatePath, true);
    }

    private static string BuildSuccessMessage(LicenseCheckResult result)
    {
        var customer = string.IsNullOrWhiteSpace(result.CustomerName) ? "授权客户" : result.CustomerName;
        // Plan name is preferred, then version name, then edition.
        var plan = string.IsNullOrWhiteSpace(result.PlanName)
            ? string.IsNullOrWhiteSpace(result.VersionName) ? result.Edition : result.VersionName
            : result.PlanName;
        var expire = string.IsNullOrWhiteSpace(result.ExpireDate) ? "未设置" : result.ExpireDate;
        return $"客户：{customer}\r\n授权：{plan}\r\n到期：{expire}";
    }

    private static string MapMessage(string message)
    {
        return message switch
        {
            "not_found" => "授权码不存在。",
            "disabled" => "授权已停用，请联系管理员。",
            "expired" => "授权已过期，请续期后重试。",
            "machine_mismatch" => "授权已绑定其他设备。",
            "device_unbound" => "当前设备已解绑。",
            "device_limit_exceeded" => "授权设备数量已达到上限。",
            "product_mismatch" => "该授权码不适用于本产品。",
            "invalid_product" => "授权产品不存在或已停用。",
            _ => "授权校验失败，请联系管理员。"
        };
    }

    private static string SafeMessage(Exception ex)
    {
        // Only messages from the config checks are shown verbatim; other exceptions get a generic
        // hint.
        return ex is FileNotFoundException or InvalidDataException
            ? ex.Message
            : "请检查授权配置或联系技术支持。";
    }

    private static string ReadString(JsonElement root, string name)
    {
        // Non-string values are returned as their raw JSON text, and null or a missing property
        // yields an empty string.
        return root.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.ToString()
            : string.Empty;
    }

    private static bool ReadBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
        {
            return false;
        }
        // Accepts JSON true or the string "true" (any case); a missing field, number or other
        // value counts as false.
        return value.ValueKind == JsonValueKind.True ||
               (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed) && parsed);
    }

    private static int ReadInt(JsonElement root, string name, int fallback)
    {
        return root.TryGetProperty(name, out var value) && value.TryGetInt32(out var parsed)
            ? parsed
            : fallback;
    }

    private sealed class ActivationForm : Form
    {
        private readonly TextBox _licenseCode;
        private readonly Label _status;
        private readonly Button _activate;
        private readonly Button _cancel;

        public ActivationForm(
            string productName,
            string machineCode,
            string licenseCode,
            string initialMessage)
        {
            Text = "示例统一授权";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(860, 520);
            Font = new Font("Microsoft YaHei UI", 9.5F);
            BackColor = Color.FromArgb(244, 248, 253);

            var brand = new Panel
            {
                BackColor = Color.FromArgb(15, 95, 203),
                Dock = DockStyle.Left,
                Width = 294
            };
            Controls.Add(brand);
            brand.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 28F, FontStyle.Bold),
                Text = "示例",
                Location = new Point(34, 58)
            });
            brand.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(205, 229, 255),
                Font = new Font(Font.FontFamily, 13F),
                Text = "统一授权中心",
                Location = new Point(37, 112)
            });
            brand.Controls.Add(new Panel
            {
                BackColor = Color.FromArgb(55, 139, 235),
                Location = new Point(37, 181),
                Size = new Size(42, 4)
            });
            brand.Controls.Add(new Label
            {
                ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 16F, FontStyle.Bold),
                Text = string.IsNullOrWhiteSpace(productName) ? "软件授权" : productName,
                Location = new Point(37, 212),
                Size = new Size(220, 76)
            });
            brand.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(183, 216, 251),
                Font = new Font(Font.FontFamily, 9F),
                Text = "ZENVIRIX_DARK_CHECK",
                Location = new Point(39, 294)
            });
            brand.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(183, 216, 251),
                Font = new Font(Font.FontFamily, 9F),
                Text = "示例网络科技",
                Location = new Point(37, 462)
            });

            var title = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(17, 42, 70),
                Font = new Font(Font.FontFamily, 22F, FontStyle.Bold),
                Text = "激活产品",
                Location = new Point(342, 58)
            };
            Controls.Add(title);

            Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(89, 113, 139),
                Text = "请输入授权码完成本机授权",
                Location = new Point(346, 105)
            });

            Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(45, 70, 96),
                Font = new Font(Font.FontFamily, 9F, FontStyle.Bold),
                Text = "本机机器码",
                Location = new Point(346, 160)
            });
            var machine = new TextBox
            {
                ReadOnly = true,
                Text = machineCode,
                BackColor = Color.FromArgb(237, 244, 252),
                ForeColor = Color.FromArgb(47, 78, 110),
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(346, 185),
                Size = new Size(370, 31)
            };
            Controls.Add(machine);
            var copy = new Button
            {
                Text = "复制",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(15, 95, 203),
                Location = new Point(726, 183),
                Size = new Size(84, 35)
            };
            copy.FlatAppearance.BorderColor = Color.FromArgb(176, 204, 235);
            copy.Click += (_, _) => Clipboard.SetText(machineCode);
            Controls.Add(copy);

            Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(45, 70, 96),
                Font = new Font(Font.FontFamily, 9F, FontStyle.Bold),
                Text = "授权码",
                Location = new Point(346, 252)
            });
            _licenseCode = new TextBox
            {
                Text = licenseCode,
                CharacterCasing = CharacterCasing.Upper,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(17, 42, 70),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 11F),
                Location = new Point(346, 277),
                Size = new Size(464, 32)
            };
            Controls.Add(_licenseCode);
            _status = new Label
            {
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(190, 45, 45),
                Location = new Point(346, 326),
                Size = new Size(464, 52),
                Text = initialMessage
            };
            Controls.Add(_status);

            _activate = new Button
            {
                Text = "激活并进入",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(28, 113, 226),
                ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 10F, FontStyle.Bold),
                Location = new Point(346, 410),
                Size = new Size(330, 44),
                DialogResult = DialogResult.OK
            };
            _activate.FlatAppearance.BorderSize = 0;
            Controls.Add(_activate);
            _cancel = new Button
            {
                Text = "退出",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(71, 96, 123),
                Location = new Point(688, 410),
                Size = new Size(122, 44),
                DialogResult = DialogResult.Cancel
            };
            _cancel.FlatAppearance.BorderColor = Color.FromArgb(199, 215, 233);
            Controls.Add(_cancel);

            AcceptButton = _activate;
            CancelButton = _cancel;
        }

        public string LicenseCode => _licenseCode.Text;

        public void PrepareForDisplay()
        {
            DialogResult = DialogResult.None;
            _licenseCode.Focus();
            _licenseCode.SelectAll();
        }

        public void SetStatus(string message, bool isError)
        {
            _status.Text = message;
            _status.ForeColor = isError ? Color.FromArgb(170, 35, 35) : Color.FromArgb(30, 110, 55);
        }

        public void SetBusy(bool busy)
        {
            UseWaitCursor = busy;
            _activate.Enabled = !busy;
            _cancel.Enabled = !busy;
            Application.DoEvents();
        }
    }

    private sealed class UnifiedLicenseConfig
    {
        public string ApiBase { get; set; } = "https://license.vendor.example/api";
        public string ProductCode { get; set; } = "ZENVIRIX_DARK_CHECK";
        public string ProductName { get; set; } = "示例暗标查询系统";
        public string ClientVersion { get; set; } = "2.0.0";
        public int OfflineGraceDays { get; set; } = 7;
    }

    private sealed class LicenseState
    {
        public string LicenseCode { get; set; } = string.Empty;
        public string MachineCode { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string Edition { get; set; } = string.Empty;
        public string VersionName { get; set; } = string.Empty;
        public string PlanName { get; set; } = string.Empty;
        public string ExpireDate { get; set; } = string.Empty;
        public int OfflineGraceDays { get; set; }
        public DateTimeOffset LastVerifiedAtUtc { get; set; }
    }

    private sealed record LicenseCheckResult(
        bool IsSuccess,
        bool IsTransportFailure,
        string DisplayMessage,
        string ErrorCode,
        string CustomerName,
        string Edition,
        string VersionName,
        string PlanName,
        string ExpireDate,
        int OfflineGraceDays)
    {
        public static LicenseCheckResult Success(
            string customerName,
            string edition,
            string versionName,
            string planName,
            string expireDate,
            int offlineGraceDays) =>
            new(true, false, string.Empty, string.Empty, customerName, edition, versionName,
                planName, expireDate, offlineGraceDays);

        public static LicenseCheckResult BusinessFailure(string message, string code) =>
            new(false, false, message, code, string.Empty, string.Empty, string.Empty,
                string.Empty, string.Empty, 0);

        public static LicenseCheckResult TransportFailure(string message) =>
            new(false, true, message, "network_error", string.Empty, string.Empty, string.Empty,
                string.Empty, string.Empty, 0);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
}
