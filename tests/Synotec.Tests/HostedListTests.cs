using System.Text.Json.Nodes;
using Android.App;
using Android.StandIn;
using ServiceStack;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Mobile;
using Synotec.Mobile.Models;

namespace Synotec.Tests;

/// <summary>
/// A list with a hosted connector (HostedGet) through the running app: the example list "Asset types", filled by the
/// backend stand-in's hosted/lists and shown as the choices of the Asset survey's "Asset type".
/// </summary>
[Collection("App")]
public sealed class HostedListTests
{
    [Fact]
    public void AHostedListIsFilledByItsConnectorAndThenGetsOnlyWhatChanged()
    {
        RunningApp.SignedInAtStart();
        RunningApp.PumpUntil(() => !string.IsNullOrEmpty(DataSource.GetByExternalId("ASSET-TYPES")?.ConnectorLastUpdated), 30000);
        Assert.Equal(new[] { "Crane", "Generator", "Pump", "Valve" }, Choices());

        var list = DataSource.GetByExternalId("ASSET-TYPES");
        var file = Path.Combine(RunningApp.ServerData, "providers", "1", "datasources", "asset-types.json");
        var original = File.ReadAllText(file);
        try
        {
            var json = JsonNode.Parse(original).AsObject();
            var rows = json["Rows"].AsArray();
            rows[0][1] = "Pump (submersible)";
            rows.RemoveAt(2);
            rows.Add(new JsonArray("TX", "Transformer"));
            File.WriteAllText(file, json.ToJsonString());

            // the connector answers the app's last time with what changed since
            var url = HostedGetConfig.Get(list.ConnectorConfig).TargetUrl + "?ids=ASSET-TYPES&providerid=1&lastupdated="
                + Uri.EscapeDataString(list.ConnectorLastUpdated) + "&integrationkey=" + AppConfig.Provider.DecryptPublicKey();
            using (var http = new HttpClient())
            {
                var answer = http.GetStringAsync(url).Result.FromJson<HostedConnectorResponse>().DataSources.Single();
                Assert.Null(answer.Rows);
                Assert.Equal(new[] { "PUMP", "TX" }, answer.NewRows.Select(r => r[0]));
                Assert.Equal("CRANE", answer.DeletedRows.Single()[0]);
            }

            // the next sync (the title bar's sync button) brings them in
            Sync(list.ConnectorLastUpdated);
            Assert.Equal(new[] { "Generator", "Pump (submersible)", "Transformer", "Valve" }, Choices());
        }
        finally
        {
            File.WriteAllText(file, original);
            Sync(DataSource.GetByExternalId("ASSET-TYPES").ConnectorLastUpdated);
        }
    }

    static void Sync(string before)
    {
        RunningApp.SignedInAtStart();
        var board = Assert.IsType<Synotec.Mobile.Presenters.IconBoardPR>(AppConfig.Navigation.CurrentPresenter);
        RunningApp.Pump(() => Host.Tap(board.Page.NavBar.LeftBtn1.NativeView));
        RunningApp.PumpUntil(() => DataSource.GetByExternalId("ASSET-TYPES").ConnectorLastUpdated != before, 30000);
    }

    /// <summary>The choices the Asset type picker offers; the form is left without saving.</summary>
    static string[] Choices()
    {
        RunningApp.SignedInAtStart();
        RunningApp.OpenFormPage("Asset survey", "Asset type");
        RunningApp.Phone($"tap {RunningApp.Entry(e => e.View is SyneLix.UI.MultiSelectSpinner)}");
        var choices = Assert.IsType<AlertDialog>(Host.TopDialog).Items.Where(i => i != "").ToArray();
        RunningApp.Phone("back");
        RunningApp.ExitFormWithoutSaving();
        return choices;
    }
}
