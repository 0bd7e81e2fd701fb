using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services;
using SystemManager;
using Xunit;

namespace ShopManager.Tests
{
    /// <summary>
    /// The System Manager's translation document (StringResourcesViewModel) over a resource
    /// service that keeps its texts by culture and upper-case id, as DbResourceService does.
    /// </summary>
    public class TranslationScreenTests
    {
        private static StringResourcesViewModel Open(string culture, params string[] ids)
        {
            var texts = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> Texts(object name) => texts.TryGetValue((string)name, out var t) ? t : texts[(string)name] = new Dictionary<string, string>();
            ServiceLocator.Instance.AddService(Fake<IResourceService>.Of(call =>
            {
                switch (call.MethodName)
                {
                    case "get_DefaultCulture": return "en-us";
                    case nameof(IResourceService.GetAvailableCultures): return new List<Culture>();
                    case nameof(IResourceService.GetResourceIds): return ids;
                    case nameof(IResourceService.GetResourcesForCulture): return new Dictionary<string, string>(Texts(call.Args[0]));
                    case nameof(IResourceService.SaveResource) when call.ArgCount == 3:
                        Texts(call.Args[0])[(string)call.Args[1]] = (string)call.Args[2];
                        return null;
                    default: return null;
                }
            }));
            return new StringResourcesViewModel(culture, null);
        }

        /// <summary>
        /// A row added in the grid keeps the id as typed; its translation is stored under the
        /// upper-case id and shows again when the translator comes back to that culture.
        /// </summary>
        [Fact]
        public void AnAddedRowShowsItsTranslationAfterTheCultureIsChangedBack()
        {
            var screen = Open("fr-FR");
            screen.Strings.Add(new StringResource());
            var row = new StringResource { Id = "save_button" };
            screen.Strings.Add(row);
            row.CurrentValue = "Enregistrer";

            screen.CurrentCulture = "de-DE";
            Assert.Null(row.CurrentValue);
            screen.CurrentCulture = "fr-FR";
            Assert.Equal("Enregistrer", row.CurrentValue);
        }

        /// <summary>
        /// The search runs as the text is typed; emptying the text lists every row again.
        /// </summary>
        [Fact]
        public void EmptyingTheSearchTextListsEveryRowAgain()
        {
            var screen = Open("fr-FR", "BTN_OK", "BTN_CANCEL");
            screen.Strings.Add(new StringResource());

            screen.SearchText = "ok";
            Assert.Equal(new[] { "BTN_OK" }, screen.Strings.Select(s => s.Id));
            screen.SearchText = "";
            Assert.Equal(3, screen.Strings.Count);
        }
    }
}
