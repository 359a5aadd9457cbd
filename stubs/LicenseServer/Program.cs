// Stands in for the vendor licence server that UnifiedLicenseGate (ZenviRix.UnifiedLicense)
// posts to at ApiBase + "verify.php" / "activate.php". Every request is refused the way the real
// server refuses an unknown code: HTTP 200 with ok=false and message "not_found", which the gate
// shows as "授权码不存在。". It grants nothing.
var app = WebApplication.Create(args);

var refusal = new { ok = false, message = "not_found" };
app.Map("/verify.php", () => Results.Json(refusal));
app.Map("/activate.php", () => Results.Json(refusal));

// Kestrel serves HTTPS with the ASP.NET Core development certificate.
app.Run("https://localhost:8443");
