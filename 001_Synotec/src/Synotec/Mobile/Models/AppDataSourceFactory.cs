/*
 * Builds in-app data sources and turns local drafts, history entries and open tasks into table
 * rows for them. GetForId and GetForExternalId create an empty DataSource and let AppDataSource
 * fill it. GetRowsFor then picks a row builder by comparing the source's Id with three
 * AppDataSource constants. Each builder reads its records and flattens each one into strings in a
 * fixed column order. It pads the row to the source's header count and numbers rows from zero.
 * HostedGetConfig separately parses ServiceStack JSV text into a target URL.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using ServiceStack;
using System.Globalization;

namespace Synotec.Mobile.Models
{
  public class HostedGetConfig
  {
    public string TargetUrl { get; set; }
    /// <summary>
    /// Deserialises ServiceStack's JSV text format into a new HostedGetConfig.
    /// </summary>
    public static HostedGetConfig Get(string configJsv)
    {
      return configJsv.FromJsv<HostedGetConfig>();
    }
  }
  public static class AppDataSourceFactory
  {
    public static DataSource GetForId(Guid id)
    {
      var ds = new DataSource();
      AppDataSource.InitForId(ds, id);
      return ds;
    }

    public static DataSource GetForExternalId(string externalId)
    {
      var ds = new DataSource();
      AppDataSource.InitForExternalId(ds, externalId);
      return ds;
    }

    /// <summary>
    /// Sources whose Id matches none of the three constants get a new empty list rather than null,
    /// so callers can enumerate the result without a null check.
    /// </summary>
    public static List<RowData> GetRowsFor(DataSource ds)
    {
      if (ds.Id.Equals(AppDataSource.ENTRY_DRAFTS))
        return GetAppDraftRows(ds);

      if (ds.Id.Equals(AppDataSource.ENTRY_HISTORY))
        return GetAppHistoryRows(ds);

      if (ds.Id.Equals(AppDataSource.TASKS_OPEN))
        return GetAppTaskRows(ds);

      return new List<RowData>();
    }

    private static List<RowData> GetAppTaskRows(DataSource tasksDS)
    {
      // read table data
      var dateFormat = "dd-MMM-yyyy HH:mm:ss";
      // The fixed pattern stays unless the provider config has a DateFormat, in which case
      // GetDateTimeFormat supplies the pattern.
      if (!string.IsNullOrEmpty(AppConfig.Provider.Config.DateFormat))
        dateFormat = AppConfig.Provider.Config.GetDateTimeFormat();

      var tasks = Task.GetTasks(true);
      var dataRows = new List<RowData>(tasks.Count);
      var rowIndex = 0;
      foreach (var task in tasks)
      {
        // Column order must line up with the tasks source headers: id, name, external id, status,
        // icon (Flag's name when unset), complete-by, complete-at text, "lat lon", additional
        // info, then start-by. Both dates are converted to local time and formatted with the
        // invariant culture.
        var row = new List<string>()
        {
          task.Id.ToString(),
          task.Name,
          task.ExternalId,
          task.Status.ToString(),
          task.Icon ?? SystemIcon.Flag.ToString(),
          task.CompleteBy.ToLocalTime().ToString(dateFormat, CultureInfo.InvariantCulture),
          task.CompleteAtText,
          task.CompleteAtLat + " " + task.CompleteAtLon,
          task.AdditionalInfo,
          task.StartBy.ToLocalTime().ToString(dateFormat, CultureInfo.InvariantCulture),
        };

        // Pads with empty strings up to the header count, so a source with 12 headers gets two
        // blanks after the 10 task values; when there are fewer headers than values nothing is
        // trimmed.
        while (tasksDS.Headers.Count > row.Count)
          row.Add(string.Empty);

        // Index counts from 0 in the order the records were read.
        var dataRow = new RowData
        {
          Data = row,
          Index = rowIndex++
        };
        dataRows.Add(dataRow);
      }
      return dataRows;
    }

    private static List<RowData> GetAppHistoryRows(DataSource historyDS)
    {
      var histories = HistoryEntry.GetEntries(null);
      var dataRows = new List<RowData>(histories.Count);
      var rowIndex = 0;
      foreach (var he in histories)
      {
        // An empty DisplayTitle falls back to the form name; both times come already formatted
        // from the entry's own display methods.
        var row = new List<string>
        {
          he.Id.ToString(),
          he.FormName,
          he.FormVersion.ToString(),
          he.FormExternalId,
          string.IsNullOrEmpty(he.DisplayTitle) ? he.FormName : he.DisplayTitle,
          he.Icon,
          he.Latitude + " " + he.Longitude,
          he.StartTimeDisplay(),
          he.CompleteTimeDisplay(),
        };

        while (historyDS.Headers.Count > row.Count)
          row.Add(string.Empty);

        var dataRow = new RowData
        {
          Data = row,
          Index = rowIndex++
        };
        dataRows.Add(dataRow);
      }
      return dataRows;
    }

    private static List<RowData> GetAppDraftRows(DataSource draftsDS)
    {
      // read table data
      var dateFormat = "dd-MMM-yyyy HH:mm:ss";
      if (!string.IsNullOrEmpty(AppConfig.Provider.Config.DateFormat))
        dateFormat = AppConfig.Provider.Config.GetDateTimeFormat();

      var forms = FormEntry.GetEntries(false);
      var dataRows = new List<RowData>(forms.Count);
      var rowIndex = 0;
      foreach (var form in forms)
      {
        // Dates here are converted to local time and formatted with the current culture, whereas
        // task rows use the invariant culture.
        var row = new List<string>()
        {
          form.Id.ToString(),
          form.FormScreen.Name,
          form.FormScreen.VersionNo.ToString(),
          form.FormScreen.ExternalId,
          string.IsNullOrEmpty(form.DisplayTitle) ? form.FormScreen.Name : form.DisplayTitle,
          form.FormScreen.Icon,
          form.SavedDateTime.ToLocalTime().ToString(dateFormat),
          form.Latitude + " " + form.Longitude,
          form.StartTime.ToLocalTime().ToString(dateFormat),
        };

        while (draftsDS.Headers.Count > row.Count)
          row.Add(string.Empty);

        var dataRow = new RowData
        {
          Data = row,
          Index = rowIndex++
        };
        dataRows.Add(dataRow);
      }
      return dataRows;
    }
  }

}
