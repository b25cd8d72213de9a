/*
 * Writes first-run settings into the Default profile's Preferences JSON: a fixed theme
 * color_scheme value, a hidden new tab footer, the listed new tab acknowledgment keys, and a
 * homepage pointing at the extension's newtab.html. Existing keys survive because each edit
 * fetches or creates its enclosing object and sets only the listed entries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GostBrowser;

/// <summary>
/// Первый запуск: тёмная тема Chromium, домашняя страница — вкладка расширения,
/// без подсказок новой вкладки.
/// </summary>
internal static class ThemePrefs {
    public static void ApplyDarkBrowserChrome(string profileDir) {
        var prof = Path.Combine(profileDir, "Default");
        Directory.CreateDirectory(prof);
        var path = Path.Combine(prof, "Preferences");
        Merge(path, prefs => {
            // Each nested object is reattached after editing because a missing or non-object node
            // is replaced by a new empty object that is not yet in the tree.
            var browser = prefs["browser"] as JsonObject ?? [];
            var theme = browser["theme"] as JsonObject ?? [];
            theme["color_scheme"] = 2;
            browser["theme"] = theme;
            prefs["browser"] = browser;

            var ntp = prefs["NewTabPage"] as JsonObject ?? [];
            ntp["FooterVisible"] = false;
            prefs["NewTabPage"] = ntp;
            prefs["ack_existing_ntp_extensions"] = true;

            var extId = NativeMessaging.ExtensionId();
            var extensions = prefs["extensions"] as JsonObject ?? [];
            var settings = extensions["settings"] as JsonObject ?? [];
            var ext = settings[extId] as JsonObject ?? [];
            ext["ack_ntp_bubble"] = true;
            settings[extId] = ext;
            extensions["settings"] = settings;
            prefs["extensions"] = extensions;

            prefs["homepage"] = "chrome-extension://" + extId + "/newtab.html";
            prefs["homepage_is_newtabpage"] = false;
        });
    }

    private static void Merge(string path, Action<JsonObject> edit) {
        JsonObject root;
        if (File.Exists(path)) {
            try {
                // Unreadable or non-object JSON restarts from an empty object, so such a file
                // loses its other settings on write.
                root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [];
            } catch {
                root = [];
            }
        } else {
            root = [];
        }
        edit(root);
        var text = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        File.WriteAllText(path, text);
    }
}
