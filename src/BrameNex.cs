/*
 * Routes JSON messages posted by the web page to native handlers, and saves table payloads the
 * page sends along. ProcessWebMessageAsync parses each message, reads its "action" string and
 * switches on it. Logging, sound, call-window, browser, folder and secure-store actions are
 * handled inline. Any other action passes sign-out gates, then goes to ProcessActionAsync and then
 * HandleBridgeTableSaveAsync, while a message with no action goes straight to the table save. Both
 * methods share _isSignedOut: "ClearAllTables" sets it, and "saveUserTo" or a login "user" save
 * clears it. While it is set, writes are dropped or held until the next login flushes them.
 */
using System.Text.Json;
using BrameNex.Helper.Others;
using BrameNex.Helper.Scan;

namespace BrameNex
{
    public partial class BrameNex : System.Windows.Forms.Form
    {
        /// <summary>
        /// Exceptions are never rethrown: parse errors and any other failure end in the two catches
        /// at the bottom and are logged, and several cases also swallow their own errors.
        /// </summary>
        private async Task ProcessWebMessageAsync(string json)
        {
            string? action = null;
            // Awaited before parsing, so every branch below reads _isSignedOut only after this
            // call has finished.
            await EnsureSignedOutStateResolvedAsync();
            try
            {
                // The document is disposed when the method returns, so elements taken from it are
                // valid only until then; that is why openCallWindow clones its data before queuing
                // work.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A message without "action" is treated purely as a table save, e.g.
                // {"tableName":"user","data":{...}}.
                if (!root.TryGetProperty("action", out var actionProp)) { await HandleBridgeTableSaveAsync(root); return; }
                action = actionProp.GetString();
                // A JSON null action gives null and also falls back to the table save; a
                // non-string action makes GetString throw, and the outer catch logs it.
                if (string.IsNullOrEmpty(action)) { await HandleBridgeTableSaveAsync(root); return; }

                switch (action)
                {
                    case "offerLog":
                        try { Helper.OfferDiagLogger.LogFromBridge("Main", root); } catch (Exception ex) { LogError("offerLog", ex); }
                        return;
                    case "socketLog":
                        // The raw JSON text of "data" is logged, or "{}" when the message has no
                        // data.
                        try { Helper.SocketDiagLogger.Log(root.TryGetProperty("data", out var slD) ? slD.GetRawText() : "{}"); } catch (Exception ex) { LogError("socketLog", ex); }
                        return;
                    case "setInspectorAllowed":
                        // specialAccess brameNexInspector → server ne batayi
                        try
                        {
                            // Only a literal JSON true counts as allowed; a string "true" or the
                            // number 1 leaves it false, unlike setDebugLogAllowed below.
                            bool iaAllowed = root.TryGetProperty("data", out var iaD)
                                && iaD.ValueKind == JsonValueKind.Object
                                && iaD.TryGetProperty("allowed", out var iaA)
                                && iaA.ValueKind == JsonValueKind.True;
                            // Signed-out state mein server gate khuli nahi ho sakti.
                            if (_isSignedOut) { iaAllowed = false; }
                            // The value is computed here, including the sign-out override, and the
                            // gate change is queued to the UI thread.
                            BeginInvoke(new Action(() => Helper.DevToolsGate.SetServerAllowed(iaAllowed, "specialAccessbrameNexInspector")));
                        }
                        catch (Exception ex) { LogError("setInspectorAllowed", ex); }
                        return;
                    case "setDebugLogAllowed":
                        try
                        {
                            if (root.TryGetProperty("data", out var dlD) && dlD.ValueKind == JsonValueKind.Object)
                            {
                                if (dlD.TryGetProperty("allowed", out var dlA))
                                {
                                    // Accepts JSON true or the string "true" in any case, e.g.
                                    // "TRUE" gives true while "yes" or 1 gives false; with no
                                    // "allowed" key the debug state is left unchanged.
                                    bool allowed = dlA.ValueKind == JsonValueKind.True
                                        || (dlA.ValueKind == JsonValueKind.String && string.Equals(dlA.GetString(), "true", StringComparison.OrdinalIgnoreCase));
                                    await Helper.SingleRingKeeper.Instance.ApplyServerDebugAsync(allowed);
                                }
                                // xID is stored whether or not "allowed" was present.
                                if (dlD.TryGetProperty("xID", out var dlX) && dlX.ValueKind == JsonValueKind.String) { Helper.SingleRingKeeper.ServerXIdFromData = dlX.GetString(); }
                            }
                        }
                        catch (Exception ex) { LogError("setDebugLogAllowed", ex); }
                        return;
                    case "appLog":
                        // Website JS ka console/errors isi log file me likh deti hai
                        try
                        {
                            // Level defaults to INFO when absent or not a string.
                            string alvl = "INFO"; string? amsg = null;
                            if (root.TryGetProperty("data", out var aD) && aD.ValueKind == JsonValueKind.Object)
                            {
                                if (aD.TryGetProperty("level", out var lv) && lv.ValueKind == JsonValueKind.String) { alvl = lv.GetString()!; }
                                // A non-string message is logged as its raw JSON text, e.g.
                                // {"a":1} is written as that text.
                                if (aD.TryGetProperty("message", out var mg)) { amsg = mg.ValueKind == JsonValueKind.String ? mg.GetString() : mg.GetRawText(); }
                            }
                            // A missing or empty message writes nothing; any failure is swallowed
                            // by the empty catch.
                            if (!string.IsNullOrEmpty(amsg)) { Helper.AppDebugLogger.LogFromWeb(alvl, amsg); }
                        }
                        catch { }
                        return;
                    case "setIncomingRingtone":
                    case "stopRingtonePreview":
                    case "setCallSoundVolume":
                    case "setCallSoundOutput":
                    case "setRingtoneVolumes":
                    case "playCallSound":
                    case "stopCallSound":
                    case "previewIncomingRingtone":
                    case "setNotificationSound":
                    case "previewNotificationSound":
                        // All ten sound actions go to one handler tagged "main"; its result is not
                        // checked here.
                        Helper.NativeCallSounds.TryHandle(action, root, "main");
                        return;
                    case "getDeviceInfo":
                        // InvokeAsync runs the send on the UI thread and this method waits for it.
                        await InvokeAsync(SendDeviceInfoAsync);
                        break;

                    case "changeCallWindowLanguage":
                        try
                        {
                            string? callLang = null;
                            if (root.TryGetProperty("data", out var llD) && llD.ValueKind == JsonValueKind.Object &&
                                llD.TryGetProperty("lng", out var llN) && llN.ValueKind == JsonValueKind.String)
                            {
                                callLang = llN.GetString();
                            }
                            if (!string.IsNullOrWhiteSpace(callLang))
                            {
                                // Serialize turns the language into a quoted, escaped JavaScript
                                // string literal, e.g. en becomes "en", so quotes in the value
                                // stay inside the literal.
                                string llLiteral = JsonSerializer.Serialize(callLang);
                                // The && guard makes the call a no-op in a page that has not
                                // defined the function.
                                string llJs = $"window.__garritoChangeCallLanguage && window.__garritoChangeCallLanguage({llLiteral});";
                                _activeCallWindow?.ExecuteJs(llJs);
                                // The prewarmed window gets the same script so it already matches
                                // when it is later used.
                                _prewarmedCallWindow?.ExecuteJs(llJs);
                            }
                        }
                        catch { }
                        break;

                    case "changeCallWindowTheme":
                        try
                        {
                            // Tri-state: only JSON true or false set it; any other kind leaves
                            // null, which reaches the page as null.
                            bool? ctIsDark = null;
                            string? ctThemeKey = null;
                            if (root.TryGetProperty("data", out var ctD) && ctD.ValueKind == JsonValueKind.Object)
                            {
                                if (ctD.TryGetProperty("isDarkMode", out var ctDm))
                                {
                                    if (ctDm.ValueKind == JsonValueKind.True) { ctIsDark = true; }
                                    else if (ctDm.ValueKind == JsonValueKind.False) { ctIsDark = false; }
                                }
                                if (ctD.TryGetProperty("themeKey", out var ctKey) && ctKey.ValueKind == JsonValueKind.String)
                                {
                                    ctThemeKey = ctKey.GetString();
                                }
                            }
                            // Nothing is sent when neither a dark-mode flag nor a non-blank theme
                            // key was given.
                            if (ctIsDark.HasValue || !string.IsNullOrWhiteSpace(ctThemeKey))
                            {
                                // Serialize(null) yields null, so with isDarkMode true and no
                                // themeKey the script becomes __garritoChangeCallTheme(true,
                                // null).
                                string ctKeyLiteral = JsonSerializer.Serialize(ctThemeKey);
                                string ctDm = ctIsDark.HasValue ? (ctIsDark.Value ? "true" : "false") : "null";
                                string ctJs = $"window.__garritoChangeCallTheme && window.__garritoChangeCallTheme({ctDm}, {ctKeyLiteral});";
                                _activeCallWindow?.ExecuteJs(ctJs);
                                _prewarmedCallWindow?.ExecuteJs(ctJs);
                            }
                            // Title bar ko bhi naye mode ke hisaab se rang do
                            if (ctIsDark.HasValue) { ApplyTitleBarTheme(ctIsDark.Value); }
                        }
                        catch { }
                        break;

                    case "cancelSaveToDownloads":
                        // If "data" is not an object, TryGetProperty throws and the outer catch
                        // logs it.
                        if (root.TryGetProperty("data", out var cancelPayload) &&
                            cancelPayload.TryGetProperty("created", out var cancelCreated))
                        {
                            // A non-string "created" is passed as its text form, e.g. the number
                            // 1712 becomes "1712".
                            Helper.Scan.InsertActionHandler.CancelSave(
                                cancelCreated.ValueKind == JsonValueKind.String
                                    ? cancelCreated.GetString()!
                                    : cancelCreated.ToString());
                        }
                        break;

                    case "signalrReconnect":
                        // Naye token ke saath SignalR connection dobara banao.
                        {
                            // Used as the reconnect reason when the page sends none or sends a
                            // non-string.
                            string reconReason = "web: token re-mint";
                            try
                            {
                                if (root.TryGetProperty("data", out var reconData) && reconData.ValueKind == JsonValueKind.Object
                                    && reconData.TryGetProperty("reason", out var reconReasonEl) && reconReasonEl.ValueKind == JsonValueKind.String)
                                {
                                    reconReason = reconReasonEl.GetString()!;
                                }
                            }
                            catch { }
                            // Started without awaiting, so message handling goes on at once and
                            // failures of that task are not seen here.
                            _ = ReconnectSignalRAsync(reconReason);
                        }
                        break;

                    case "getDeviceToken":
                        await InvokeAsync(SendDeviceTokenAsync);
                        break;

                    case "openCallWindow":
                        // Stays null when data is absent or not an object, and OpenCallWindow then
                        // gets null.
                        JsonElement? callDataParam = null;
                        if (root.TryGetProperty("data", out var cdata) && cdata.ValueKind == JsonValueKind.Object)
                        {
                            // Clone detaches the data from the document, which is disposed before
                            // the queued callback runs.
                            callDataParam = cdata.Clone();
                        }
                        // Opening is queued to the UI thread and this method does not wait for it.
                        BeginInvoke(() => OpenCallWindow(callDataParam));
                        break;

                    case "forwardToCallWindow":
                        // Call window command forwarding:
                        // We execute it on the already-open CallWindow via WebView2.
                        try
                        {
                            if (root.TryGetProperty("data", out var fwData) &&
                                fwData.TryGetProperty("command", out var fwCmdProp))
                            {
                                // A non-string command makes GetString throw into the empty catch
                                // below, so nothing is forwarded.
                                string? cmd = fwCmdProp.GetString();
                                if (!string.IsNullOrEmpty(cmd))
                                {
                                    // The command is embedded as a JavaScript string literal, and
                                    // the page-side call is wrapped in try/catch so errors go to
                                    // the console.
                                    string js = $"try {{ if (window.__garritoCallCommand) {{ window.__garritoCallCommand({System.Text.Json.JsonSerializer.Serialize(cmd)}); }} }} catch(e) {{ console.error('[forwardToCallWindow]', e); }}";
                                    var win = _activeCallWindow;
                                    // With no live active window the script goes to the static
                                    // ExecuteOnCallWindow delegate; if that is null nothing runs.
                                    if (win != null && !win.IsDisposed) { win.ExecuteJs(js); }
                                    else { CallWindow.ExecuteOnCallWindow?.Invoke(js); }
                                }
                            }
                        }
                        catch (Exception) { }
                        break;

                    case "restoreCallWindow":
                        // Main window ke floating call controls se: CallWindow ko restore + focus karo,
                        // warna pichli call data se naya CallWindow kholo.
                        BeginInvoke(() =>
                        {
                            try
                            {
                                // A window is reused only if it exists, is not disposed, is not a
                                // hidden prewarm and is not being recycled; otherwise a new one
                                // opens from the last call data.
                                bool wUsable = _activeCallWindow != null
                                    && !_activeCallWindow.IsDisposed
                                    && !_activeCallWindow.IsHiddenPrewarm
                                    && !_activeCallWindow.IsRecycling;
                                global::BrameNex.Helper.AppDebugLogger.Write("INFO", "CallOpen",
                                    $"restoreCallWindow (main window ke floating controls se) — usable={wUsable} " +
                                    $"ringing={_activeCallWindow?.RingingMode} prewarm={_activeCallWindow?.IsHiddenPrewarm} recycling={_activeCallWindow?.IsRecycling}");
                                if (wUsable)
                                {
                                    // A minimized window is restored to Normal before it is
                                    // revealed.
                                    if (_activeCallWindow!.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                                    {
                                        _activeCallWindow.WindowState = System.Windows.Forms.FormWindowState.Normal;
                                    }
                                    _activeCallWindow.RevealForCall("restoreCallWindow");
                                    // While ringing and not yet fully opaque, only RevealForCall
                                    // runs; show, bring-to-front and activate are skipped.
                                    if (!_activeCallWindow.RingingMode || _activeCallWindow.Opacity >= 1.0)
                                    {
                                        _activeCallWindow.Show();
                                        _activeCallWindow.BringToFront();
                                        _activeCallWindow.Activate();
                                    }
                                }
                                else
                                {
                                    // Reopens from _lastCallDataEl, the data of the last call seen
                                    // by this form.
                                    OpenCallWindow(_lastCallDataEl);
                                }
                            }
                            catch (Exception ex) { LogError("restoreCallWindow", ex); }
                        });
                        break;

                    case "retryNavigation":
                        // Queued to the UI thread and not awaited.
                        BeginInvoke(NavigateToApp);
                        break;

                    case "openURL":
                        if (root.TryGetProperty("data", out var urlData) &&
                            urlData.TryGetProperty("url", out var uElem))
                        {
                            string? urlRaw = uElem.GetString();
                            if (!string.IsNullOrEmpty(urlRaw) &&
                                Uri.TryCreate(urlRaw, UriKind.Absolute, out var uri) &&
                                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                            {
                                // AbsoluteUri is the parsed, normalised form, passed instead of
                                // the raw input.
                                string urlStr = uri.AbsoluteUri;
                                // Pehle chrome.exe try karo — nahi mila to default browser.
                                try
                                {
                                    // UseShellExecute lets the shell find chrome.exe by name; if
                                    // it can't start, the catch opens the URL with the default
                                    // handler.
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chrome.exe", urlStr) { UseShellExecute = true });
                                }
                                catch
                                {
                                    // Passing the URL itself to the shell opens it in the default
                                    // browser; only this second failure is logged.
                                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(urlStr) { UseShellExecute = true }); }
                                    catch (Exception ex) { LogError("openURL launch", ex); }
                                }
                            }
                        }
                        break;

                    case "openDownloadsFolder":
                        // Downloads ke andar di gayi file ho to explorer.exe /select se dikhao,
                        // warna user ka Downloads folder khol do.
                        {
                            // If this returns null, GetFullPath below throws into the empty catch
                            // and CreateDirectory throws into the logged catch, so no folder
                            // opens.
                            string? downloadsPath = global::BrameNex.Repository.MessageRepository.GetDownloadsFolder();

                            string? selectFile = null;
                            if (root.TryGetProperty("data", out var odData)
                                && odData.TryGetProperty("path", out var odPath)
                                && odPath.ValueKind == JsonValueKind.String)
                            {
                                var odIn = odPath.GetString();
                                try
                                {
                                    if (!string.IsNullOrWhiteSpace(odIn))
                                    {
                                        // GetFullPath resolves relative segments before the prefix
                                        // test, e.g. Downloads\..\x.txt becomes a path outside
                                        // Downloads and is not selected.
                                        var odFull = Path.GetFullPath(odIn);
                                        var odDl = Path.GetFullPath(downloadsPath!);
                                        // The file is selected only when its full path starts with
                                        // the Downloads path and it exists; otherwise the folder
                                        // opens with nothing selected.
                                        if (odFull.StartsWith(odDl, StringComparison.OrdinalIgnoreCase) && File.Exists(odFull))
                                        {
                                            selectFile = odFull;
                                        }
                                    }
                                }
                                catch { }
                            }
                            try
                            {
                                // Creates the folder when missing so explorer has something to
                                // open.
                                Directory.CreateDirectory(downloadsPath!);
                                // "/select,\"file\"" makes explorer open the parent folder with
                                // that file highlighted; otherwise the quoted folder path is
                                // opened.
                                string odArgs = selectFile != null
                                    ? $"/select,\"{selectFile}\""
                                    : $"\"{downloadsPath}\"";
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", odArgs) { UseShellExecute = true });
                            }
                            catch (Exception ex) { LogError("openDownloadsFolder", ex); }
                        }
                        break;

                    case "saveVideoToFolder":
                    case "saveDocumentToFolder":
                    case "openDocument":
                        // These three actions only write a warning; no file work is done.
                        Helper.AppDebugLogger.Write("WARN", "Bridge", $"{action} BLOCKED — ye action hata diya gaya hai");
                        break;

                    // Reads are allowed while signed out, unlike secureSet and secureDelete.
                    case "secureGet":
                        if (!root.TryGetProperty("data", out var getData)) break;
                        // A missing name or callbackId becomes null and is passed on as null.
                        var getName = getData.TryGetProperty("name", out var gn) ? gn.GetString() : null;
                        var getCb = getData.TryGetProperty("callbackId", out var gc) ? gc.GetString() : null;
                        var getValue = Helper.Others.SecureTokenStore.Get(getName);
                        // The value goes back through SendResponseAsync under "onSecureResponse",
                        // keyed by the callback id.
                        await SendResponseAsync(new { value = getValue }, getCb, "onSecureResponse");
                        break;

                    case "secureSet":
                        // While signed out the store is untouched and no response is sent, so the
                        // page gets no reply for this callbackId.
                        if (_isSignedOut) break;
                        if (!root.TryGetProperty("data", out var setData)) break;
                        var setName = setData.TryGetProperty("name", out var sn) ? sn.GetString() : null;
                        var setValue = setData.TryGetProperty("value", out var sv) ? sv.GetString() : null;
                        var setCb = setData.TryGetProperty("callbackId", out var sc) ? sc.GetString() : null;
                        Helper.Others.SecureTokenStore.Set(setName, setValue);
                        // Reports success once Set returns, without checking any result.
                        await SendResponseAsync(new { success = true }, setCb, "onSecureResponse");
                        break;

                    case "secureDelete":
                        if (_isSignedOut) break;
                        if (!root.TryGetProperty("data", out var delData)) break;
                        var delName = delData.TryGetProperty("name", out var dn) ? dn.GetString() : null;
                        var delCb = delData.TryGetProperty("callbackId", out var dc) ? dc.GetString() : null;
                        Helper.Others.SecureTokenStore.Delete(delName);
                        await SendResponseAsync(new { success = true }, delCb, "onSecureResponse");
                        break;

                    default:
                        // Clearing sign-out before the gates below lets saveUserTo itself be
                        // processed.
                        if (action == "saveUserTo") _isSignedOut = false;
                        // Sign-out sets the flag and timestamp first, then starts the token
                        // rotation without awaiting, drops held saves, clears caches and the
                        // secure store, and closes the DevTools gate on the UI thread.
                        if (action == "ClearAllTables")
                        {
                            _isSignedOut = true;
                            _signedOutAtUtc = DateTime.UtcNow;
                            _ = RotateDeviceTokenAndReRegisterAsync();
                            DiscardPendingSignedOutSaves("nayi sign-out");
                            BlobCache.Clear();
                            UserCache.Invalidate();
                            Helper.Others.SecureTokenStore.Clear();
                            BeginInvoke(() => Helper.DevToolsGate.SetServerAllowed(false, "sign-out"));
                        }

                        // Signed out ho to sirf Get actions chalne do.
                        if (_isSignedOut && action != "ClearAllTables" &&
                            _actionLookup.TryGetValue(action, out var knownType) && knownType != ActionType.Get)
                        {
                            // While signed out, a known action whose type is not Get stops here;
                            // actions missing from _actionLookup fall through to the checks below.
                            break;
                        }

                        // A missing property leaves a default element of kind Undefined, which
                        // hasData and callbackId test.
                        root.TryGetProperty("data", out var dataEl);
                        root.TryGetProperty("callbackId", out var cbEl);
                        // A missing or non-string callbackId becomes empty.
                        string callbackId = cbEl.ValueKind == JsonValueKind.String ? cbEl.GetString()! : string.Empty;
                        bool hasData = dataEl.ValueKind != JsonValueKind.Undefined;

                        // Without "data" only getMyUser is processed; every other action ends
                        // here.
                        if (!hasData && action != "getMyUser") break;

                        // Second gate: while signed out only ClearAllTables and these four reads
                        // pass, so any other Get action that passed the first gate still stops
                        // here.
                        if (_isSignedOut && action != "ClearAllTables" && action != "getMyUser"
                            && action != "getPinScreenData" && action != "getWebPinTime" && action != "getScreenLockState")
                            break;

                        // With data, the data element is passed; with neither data nor a callback
                        // id, the Undefined element is passed.
                        if (hasData || string.IsNullOrEmpty(callbackId))
                        {
                            await ProcessActionAsync(action, dataEl);
                        }
                        else
                        {
                            // getMyUser with a callback but no data gets a new object holding only
                            // the callbackId, so its reply can be routed.
                            using var dynamicDoc = JsonDocument.Parse($"{{\"callbackId\":\"{callbackId}\"}}");
                            await ProcessActionAsync(action, dynamicDoc.RootElement);
                        }

                        // The same message then goes to the table save, which does nothing unless
                        // it has both tableName and data.
                        await HandleBridgeTableSaveAsync(root);
                        break;
                }
            }
            catch (JsonException jsonEx)
            {
                // Parse errors from JsonDocument.Parse land here.
                LogError("JSON Parse", jsonEx);
            }
            catch (Exception ex)
            {
                // Other failures are logged twice: through LogError and as a one-line entry with
                // the exception type in the debug log.
                LogError("WebMessage", ex);
                Helper.AppDebugLogger.Write("ERROR", "MsgSave", $"WebMessage EXCEPTION → {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing unless the message has both "tableName" and "data"; otherwise the data is
        /// saved through _scan, held while signed out, or dropped.
        /// </summary>
        private async Task HandleBridgeTableSaveAsync(JsonElement root)
        {
            if (root.TryGetProperty("tableName", out var tableEl) &&
                root.TryGetProperty("data", out var tableData))
            {
                // A non-string tableName makes GetString throw, and the exception reaches the
                // caller's catch.
                var tableName = tableEl.GetString()!;
                string? ownerXID = null;
                if (root.TryGetProperty("owner", out var ownEl) && ownEl.ValueKind == JsonValueKind.String)
                    ownerXID = ownEl.GetString();
                // Tri-state: JSON true or false set it, and any other kind or a missing "scan"
                // leaves null.
                bool? scanFlag = null;
                if (root.TryGetProperty("scan", out var scanEl))
                {
                    if (scanEl.ValueKind == JsonValueKind.True) scanFlag = true;
                    else if (scanEl.ValueKind == JsonValueKind.False) scanFlag = false;
                }

                if (!string.IsNullOrEmpty(tableName))
                {
                    try
                    {
                        var tKind = tableData.ValueKind;
                        // Count for the log line: an array of 3 rows gives 3, a single object 1,
                        // anything else 0; the empty catch keeps logging failures from stopping
                        // the save.
                        int tCount = tKind == JsonValueKind.Array ? tableData.GetArrayLength()
                                   : tKind == JsonValueKind.Object ? 1 : 0;
                        Helper.AppDebugLogger.Write("INFO", "MsgSave",
                                $"BRIDGE aaya → table='{tableName}' kind={tKind} count={tCount} signedOut={_isSignedOut}");
                    }
                    catch { }

                    // 'user' save (scan=false nahi) = naya login — signed-out state khatam;
                    // pehle signed out the to ise resume save maano.
                    bool isResumeSave = false;
                    string? loginOwnerUid = null;
                    // A "user" save with scan true or absent counts as a login and ends sign-out;
                    // a user save with scan false does not.
                    if (tableName.Equals("user", StringComparison.OrdinalIgnoreCase) && scanFlag != false)
                    {
                        // Marked as a resume save only when this login ends a signed-out period.
                        if (_isSignedOut) isResumeSave = true;
                        _isSignedOut = false;
                        // The owner id comes from the user data when ExtractUserNumber finds one,
                        // else from the message's "owner" string.
                        loginOwnerUid = ExtractUserNumber(tableData) ?? ownerXID;
                    }

                    if (_isSignedOut)
                    {
                        // While signed out, scan=false payloads are dropped without touching the
                        // database.
                        if (scanFlag == false)
                        {
                            Helper.AppDebugLogger.Write("WARN", "MsgSave", $"DROP (sign-out ke baad purane session ki payload, scan ki nahi) → table='{tableName}' " +
                                            $"owner='{(string.IsNullOrEmpty(ownerXID) ? "?" : ownerXID)}'. DB ko chhua nahi gaya.");
                        }
                        else
                        {
                            // Naya login confirm hone tak memory mein hold karo
                            HoldSignedOutTableSave(tableName, tableData, ownerXID, scanFlag == true);
                        }
                    }
                    else
                    {
                        // An exception here reaches the caller's catch and skips the log line and
                        // the resume steps below.
                        await _scan.HandleTableSaveAsync(tableName, tableData);
                        Helper.AppDebugLogger.Write("INFO", "MsgSave", $"HANDLER wapis aaya (koi exception nahi) → table='{tableName}'");
                        if (isResumeSave)
                        {
                            // Reset failures are swallowed so held saves are still flushed after
                            // the user row is saved.
                            try { await _userRepository.ResetDeviceLocalStateOnNewLoginAsync(); } catch (Exception) { }
                            // Held saves are written now, using the login owner id found above.
                            await FlushPendingSignedOutSavesAsync(loginOwnerUid);
                            // Reconnect starts without awaiting, after the user save and the
                            // flush.
                            _ = ReconnectSignalRAsync("naya login (post sign-out) — DB me JWT aa gayi");
                        }
                    }
                }
            }
        }

    }
}
