/*
 * Produces an action definition as a JObject by parsing a fixed action template and setting its
 * Id, Icon and Title. It replaces the template's Data field with a serialized single-step program
 * built from a second template. The only caller-dependent value inside that program is the step's
 * var:cmd input, which is set to the command and the favorite id joined by a space.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BetterClip.Shared.Model.Favorite;

public static class FavorActionPayloadBuilder
{
    /// <summary>
    /// Step program template: Build writes to Steps[0].InputParams["var:cmd"].Value in it, so that
    /// path must keep this shape or the null-forgiving indexers throw.
    /// </summary>
    private const string DataTemplate = @"{
  ""LimitSingleInstance"": true,
  ""SummaryExpression"": ""$$"",
  ""SubPrograms"": [],
  ""Variables"": [],
  ""Steps"": [
    {
      ""StepRunnerKey"": ""sys:subprogram"",
      ""InputParams"": {
        ""subProgram"": {
          ""VarKey"": null,
          ""Value"": ""@@83aeaa03-efb1-4339-3fef-08da779e3ffb@16@BelsaTix_执行命令""
        },
        ""var:cmd"": {
          ""VarKey"": null,
          ""Value"": ""favor show 1""
        },
        ""stopIfFail"": {
          ""VarKey"": null,
          ""Value"": ""1""
        },
        ""skipDebugOutput"": {
          ""VarKey"": null,
          ""Value"": ""false""
        }
      },
      ""OutputParams"": {
        ""isSuccess"": null
      },
      ""IfSteps"": null,
      ""ElseSteps"": null,
      ""Note"": """",
      ""Disabled"": false,
      ""Collapsed"": false,
      ""DelayMs"": 0
    }
  ]
}";
    /// <summary>
    /// Outer action template: Build overwrites its Data, Id, Icon and Title values, and every other
    /// field is emitted as written here.
    /// </summary>
    private const string ActionTemplate = @"{
  ""Row"": 1,
  ""Col"": 0,
  ""ActionType"": 24,
  ""Title"": ""tp"",
  ""Description"": """",
  ""Icon"": """",
  ""Path"": null,
  ""DelayMs"": 0,
  ""Data"": ""{\""LimitSingleInstance\"":true,\""SummaryExpression\"":\""$$\"",\""SubPrograms\"":[],\""Variables\"":[],\""Steps\"":[{\""StepRunnerKey\"":\""sys:subprogram\"",\""InputParams\"":{\""subProgram\"":{\""VarKey\"":null,\""Value\"":\""@@83aeaa03-efb1-4339-3fef-08da779e3ffb@4@BelsaTix_执行命令\""},\""var:cmd\"":{\""VarKey\"":null,\""Value\"":\""favor show 1\""},\""stopIfFail\"":{\""VarKey\"":null,\""Value\"":\""1\""},\""skipDebugOutput\"":{\""VarKey\"":null,\""Value\"":\""false\""},\""summary\"":{\""VarKey\"":null,\""Value\"":\""favor show 1\""}},\""OutputParams\"":{\""isSuccess\"":null},\""IfSteps\"":null,\""ElseSteps\"":null,\""Note\"":\""\"",\""Disabled\"":false,\""Collapsed\"":false,\""DelayMs\"":0}]}"",
  ""Data2"": null,
  ""Data3"": null,
  ""Children"": null,
  ""Id"": """",
  ""TemplateId"": null,
  ""TemplateRevision"": 0,
  ""UseTemplate"": false,
  ""LastEditTimeUtc"": ""2023-02-02T18:28:26.6497778+08:00"",
  ""SharedActionId"": null,
  ""ShareTimeUtc"": null,
  ""CreateTimeUtc"": null,
  ""AsSubProgram"": false,
  ""SkipWhenStopRunningActions"": false,
  ""SkipCheckUpdate"": false,
  ""AutoUpdate"": false,
  ""KeepInfoWhenUpdate"": false,
  ""MinQuickerVersion"": """",
  ""ContextMenuData"": """",
  ""AllowScrollTrigger"": false,
  ""EnableEvaluateVariable"": false,
  ""IsTextProcessor"": false,
  ""IsImageProcessor"": false,
  ""Association"": {
    ""MatchProcess"": null,
    ""IsImageProcessor"": false,
    ""ReturnImageFromFirstScreenShotStep"": true,
    ""IsTextProcessor"": false,
    ""ReturnTextFromGetSelectedTextStep"": true,
    ""TextMatchExpression"": """",
    ""TextMinLength"": 0,
    ""TextMaxLength"": 0,
    ""IsHtmlProcessor"": false,
    ""IsFileProcessor"": false,
    ""FileMinCount"": 0,
    ""FileMaxCount"": 0,
    ""AllowedFileExtensions"": """",
    ""RequireAllFileMatchExt"": false,
    ""SearchBoxPlaceholder"": """",
    ""IsWindowProcessor"": false,
    ""EnableRealtimeSearch"": false,
    ""BrowserContextMenu"": null,
    ""UrlPattern"": """"
  },
  ""DoNotClosePanel"": false
}";

    public static JObject Build(
        string actionId,
        string icon,
        string title,
        string command,
        string favoriteId)
    {
        // Both templates are parsed again on each call, so each result is a new object and the
        // constant strings are never changed.
        var json = JObject.Parse(ActionTemplate);
        json["Id"] = actionId;
        json["Icon"] = icon;
        json["Title"] = title;

        var data = JObject.Parse(DataTemplate);
        // Example: command "favor show" and favoriteId "42" give "favor show 42".
        data["Steps"]![0]!["InputParams"]!["var:cmd"]!["Value"] = command + " " + favoriteId;
        // Data holds the program as a compact JSON string rather than a nested object, which
        // matches the escaped string form of the template's own Data field.
        json["Data"] = JsonConvert.SerializeObject(data, Formatting.None);
        return json;
    }
}
