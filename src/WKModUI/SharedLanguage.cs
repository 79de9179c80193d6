/*
 * Lets several mods loaded in one process share one language setting without referencing each
 * other. The state lives in a dictionary stored as AppDomain data under the Protocol key, so every
 * copy of this class using that key sees the same state. The first Connect builds it from the
 * reader and writer delegates that SharedLanguageConfig.Open returns. Each client registers by id
 * with apply, visibility, automatic-language and error callbacks. Refresh resolves "auto" to the
 * automatic language of the first client in ordinal id order and pushes the result to clients only
 * when it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace WKModUI
{
    internal static class SharedLanguage
    {
        internal const string Protocol = "melrator.whiteknuckle.shared-language.v1";

        /// <summary>
        /// Null when no state has been stored yet.
        /// </summary>
        private static Dictionary<string, object> State
        { get => AppDomain.CurrentDomain.GetData(Protocol) as Dictionary<string, object>; }
        private static SortedDictionary<string, object[]> Clients(Dictionary<string, object> state)
        { return (SortedDictionary<string, object[]>)state["clients"]; }

        internal static string Normalize(string language)
        {
            // Null becomes empty. For example, "ru_RU" becomes "ru-ru" and resolves to "ru";
            // anything not Russian resolves to "en".
            language = (language ?? "").Trim().ToLowerInvariant().Replace('_', '-');
            return language == "ru" || language == "russian" || language == "русский" ||
                language.StartsWith("ru-", StringComparison.Ordinal) ? "ru" : "en";
        }
        private static string Choice(string value)
        { return value == "ru" || value == "en" ? value : "auto"; }

        internal static void Connect(string id, Action<string> apply, Func<bool> visible,
            string automatic, string legacy, Func<object[]> settings, Action<Exception> error)
        {
            var state = State;
            if (state == null)
            {
                // Expected in the shape returned by SharedLanguageConfig.Open: whether the file
                // existed, a reader and a writer. Legacy import is allowed only when the file was
                // just created.
                var binding = settings();
                state = new Dictionary<string, object>(StringComparer.Ordinal) {
                    { "clients", new SortedDictionary<string, object[]>(StringComparer.Ordinal) },
                    { "read", binding[1] }, { "write", binding[2] },
                    { "choice", Choice(((Func<string>)binding[1])()) },
                    { "allowLegacy", !(bool)binding[0] }, { "resolved", "en" }
                };
                AppDomain.CurrentDomain.SetData(Protocol, state);
            }
            // The slots are apply, visible, the automatic language and the error handler.
            // Connecting again with the same id replaces the entry.
            Clients(state)[id] = new object[] { apply, visible, Normalize(automatic), error };
            // SetChoice clears allowLegacy, so only the first legacy value is ever imported.
            if ((bool)state["allowLegacy"] && (legacy == "ru" || legacy == "en")) SetChoice(legacy);
            Refresh(state);
            // Called directly because Refresh skips clients when the resolved language did not
            // change.
            Apply(Clients(state)[id], (string)state["resolved"]);
        }
        internal static void Disconnect(string id)
        {
            var state = State;
            if (state == null) return;
            Clients(state).Remove(id);
            Refresh(state);
        }
        internal static void Automatic(string id, string language)
        {
            var state = State;
            object[] client;
            if (state == null || !Clients(state).TryGetValue(id, out client)) return;
            client[2] = Normalize(language);
            // Rereads the stored choice through the reader before resolving again.
            state["choice"] = Choice(((Func<string>)state["read"])());
            Refresh(state);
        }
        internal static string Current
        { get { var state = State; return state == null ? "en" : (string)state["resolved"]; } }
        internal static string Label { get => Current == "ru" ? "RU" : "ENG"; }
        internal static void Toggle() { SetChoice(Current == "ru" ? "en" : "ru"); }
        internal static void SetChoice(string choice)
        {
            if (choice != "auto" && choice != "ru" && choice != "en") throw new ArgumentException("Expected auto, ru or en.", "choice");
            var state = State; if (state == null) return;
            state["allowLegacy"] = false;
            state["choice"] = choice;
            try { ((Action<string>)state["write"])(choice); }
            catch (Exception exception) { foreach (var client in Clients(state).Values) Report(client, exception); }
            Refresh(state);
        }
        internal static bool OwnsButton(string id)
        {
            var state = State; if (state == null) return false;
            // The first client in id order whose visibility callback returns true owns the button.
            // A throwing callback counts as not visible.
            foreach (var entry in Clients(state))
            {
                var visible = false;
                try { visible = ((Func<bool>)entry.Value[1])(); } catch (Exception exception) { Report(entry.Value, exception); }
                if (visible) return entry.Key == id;
            }
            return false;
        }
        private static void Refresh(Dictionary<string, object> state)
        {
            var language = (string)state["choice"];
            if (language == "auto")
            {
                language = "en";
                foreach (var client in Clients(state).Values) { language = (string)client[2]; break; }
            }
            if ((string)state["resolved"] == language) return;
            state["resolved"] = language;
            // Iterates over a copy, so callbacks that connect or disconnect clients do not break
            // the enumeration.
            foreach (var client in new List<object[]>(Clients(state).Values)) Apply(client, language);
        }
        private static void Apply(object[] client, string language)
        {
            try { ((Action<string>)client[0])(language); } catch (Exception exception) { Report(client, exception); }
        }
        private static void Report(object[] client, Exception exception)
        {
            var error = client[3] as Action<Exception>;
            // Exceptions from the error handler itself are swallowed.
            if (error != null) { try { error(exception); } catch (Exception) { } }
        }
    }

    // Shared file holding the language setting for all compatible mods.
    internal static class SharedLanguageConfig
    {
        internal const string Filename = "melrator.whiteknuckle.shared-language.cfg";
        internal static object[] Open(string directory)
        {
            var path = Path.Combine(directory, Filename);
            var existed = File.Exists(path);
            // Automatic saving is off. The file is saved once when newly created so the default is
            // written, and after every write made through the returned delegate.
            var file = new ConfigFile(path, false) { SaveOnConfigSet = false };
            var choice = file.Bind("General", "Language", "auto", new ConfigDescription(
                "Language for all compatible Zalteren WK mods. RU/ENG switches every connected mod. auto follows the game; ru = Russian; en = English. / " +
                "Язык всех совместимых WK-модов Илюшкинса. RU/ENG переключает все подключённые моды. auto = язык игры; ru = русский; en = английский.",
                new AcceptableValueList<string>("auto", "ru", "en")));
            if (!existed) file.Save();
            return new object[] { existed, new Func<string>(() => choice.Value),
                new Action<string>(value => { choice.Value = value; file.Save(); }) };
        }
    }
}
