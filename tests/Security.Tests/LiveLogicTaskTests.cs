using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Xunit;

namespace Security.Tests
{
    public class LiveLogicTaskTests
    {
        /// <summary>
        /// Records every model pushed to the app so a test can read the latest with Models.Last().
        /// The cast throws if anything other than a LiveUiContract is saved.
        /// </summary>
        private class SavedModels : ILiveApp
        {
            public readonly List<LiveUiContract> Models = new List<LiveUiContract>();

            public void Save(object data)
            {
                Models.Add((LiveUiContract) data);
            }
        }

        /// <summary>
        /// Throws if a task in the model is not a LiveActionContract.
        /// </summary>
        private static List<string> TaskIds(LiveUiContract model)
        {
            return model.Tasks.Cast<LiveActionContract>().Select(task => task.Id).ToList();
        }

        [Fact]
        public void PendingTasksKeepTheirIdsAndAnswersReachTheirAction()
        {
            var actionCenter = new ActionCenter();
            var app = new SavedModels();
            var logic = new LiveLogic(actionCenter, app);
            var first = new ControllerUrlAction();
            var second = new ControllerUrlAction();

            actionCenter.RequestNewInput(first);
            actionCenter.RequestNewInput(second);
            var firstIds = TaskIds(app.Models.Last());
            // Changes an unrelated property after both requests, so the ids read below come from a
            // later model and can be compared with those taken before.
            actionCenter.DisplayName = "someone";

            Assert.Equal(2, firstIds.Distinct().Count());
            Assert.Equal(firstIds, TaskIds(app.Models.Last()));

            // Answers the second task by its id. The first action must stay untouched, which shows
            // answers are routed by id and not by position.
            logic.FeedTask(firstIds[1], new JObject { ["inputtedControllerUrl"] = "vpn.example.com:8443" });

            Assert.Null(first.ControllerUrl);
            Assert.Equal("https://vpn.example.com:8443/", second.ControllerUrl.ToString());
            Assert.Equal(ActionState.UserInputReceived, second.State);
        }

        [Fact]
        public void AnUnknownTaskIdIsRefused()
        {
            var logic = new LiveLogic(new ActionCenter(), new SavedModels());

            // ThrowsAny accepts any exception type, so the test does not fix which one is raised.
            Assert.ThrowsAny<System.Exception>(() => logic.FeedTask("no-such-task", new JObject()));
        }

        /// <summary>
        /// Surrounding spaces are trimmed, the default port 443 and any path or query are dropped,
        /// and http becomes https while keeping a non-default port such as 8443. Empty input, text
        /// with spaces and a non-http scheme all give null. The user form is the authority alone,
        /// with the port shown only when it is not the default.
        /// </summary>
        [Theory]
        [InlineData("vpn.example.com", "https://vpn.example.com/", "vpn.example.com")]
        [InlineData(" https://vpn.example.com:443/portal?x=1 ", "https://vpn.example.com/", "vpn.example.com")]
        [InlineData("http://vpn.example.com:8443", "https://vpn.example.com:8443/", "vpn.example.com:8443")]
        [InlineData("", null, null)]
        [InlineData("not a host", null, null)]
        [InlineData("ftp://vpn.example.com", null, null)]
        public void TypedControllerAddressesAreNormalized(string typed, string normalized, string userForm)
        {
            var action = new ControllerUrlAction();
            var contract = new LiveControllerUrlContract { InputtedControllerUrl = typed };

            action.SubmitResponse(contract);

            Assert.Equal(normalized, action.ControllerUrl?.ToString());
            Assert.Equal(userForm, Shared.Client.Url.UrlFormatter.UserifyControllerUrl(action.ControllerUrl));
        }
    }
}
