/*
 * Reads information from the shared embedded browser into workflow variables. Execute first sets
 * up the browser on the main form. It then fetches one item for each non-empty output variable
 * name: page HTML, URL, title, image list or frame list. Each fetched item adds a line to a
 * buffer, which is written as a single log entry at the end. Validate and ShowConfig create and
 * initialize the lazily built browser holder before the base logic runs; Validate does this only
 * when a main form exists.
 */
using System;
using System.Linq;
using litcore.iecef;
using litsdk;

namespace calriren
{
	[ActivityInfo(Index = 28, Name = "页面信息", RefFile = "node.dll,Plugins", IsFront = false, IsWinForm = true)]
	public sealed class MBCefPageInfo : PageInfo
	{
		public override ActivityGroup Group
		{
			get
			{
				return ActivityGroup.NodeEvent;
			}
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		public override void Execute(ActivityContext context)
		{
			MBCefLoad.InitializeOnMainForm();
			var MBCefControl = MBCefLoad.Browser;
			var logList = new System.Collections.Generic.List<string>();

			if (!string.IsNullOrEmpty(HtmlVarName))
			{
				var Html = MBCefControl.GetPageHtml();
				context.SetVarStr(this.HtmlVarName, Html);
				// An empty page still sets the variable but adds no log line.
				if (Html.Length > 0)
				{
					logList.Add(string.Format("当前浏览器HTML:{0}", Html.Length));
				}
			}

			if (!string.IsNullOrEmpty(UrlVarName))
			{
				var url = MBCefControl.GetBrowserUrl();
				context.SetVarStr(this.UrlVarName, url);
				// Only the length of the URL is logged, not its text.
				logList.Add(string.Format("当前浏览器地址:{0}", url.Length));
			}

			if (!string.IsNullOrEmpty(TitleVarName))
			{
				var Title = MBCefControl.PageTitle;
				context.SetVarStr(this.TitleVarName, Title);
				logList.Add($"当前浏览器标题:{Title}");
			}

			if (!string.IsNullOrEmpty(ImagesVarName))
			{
				System.Collections.Generic.List<string> val;
				var valimg = MBCefControl.ExecuteActionKey("GetImages");
				// The action result is parsed as a JSON array of strings.
				val = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(valimg.ToString());
				val = val.Distinct().ToList();
				// After Distinct at most one empty string is left, so a single Remove clears all
				// of them; for example ["a","","a",""] becomes ["a"].
				val.Remove("");
				context.SetVarList(ImagesVarName, val);
				logList.Add($"当前所有IMG图片:{val.Count}个");
			}

			if (!string.IsNullOrEmpty(HrefsVarName))
			{
				System.Collections.Generic.List<string> FramesList;
				var frames = MBCefControl.ExecuteActionKey("GetAllFrames");
				FramesList = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(frames.ToString());
				FramesList = FramesList.Distinct().ToList();
				FramesList.Remove("");
				context.SetVarList(HrefsVarName, FramesList);
				logList.Add(string.Format("当前窗口列表:{0}个", FramesList.Count));
			}

			// Lines are joined with CRLF; if no variable name was set, an empty string is logged.
			API.WriteLog(string.Join("\r\n", logList.ToArray()));
			logList.Clear();
		}

		public override void Validate(ActivityContext context)
		{
			if (!MBCefLoad.LazyInstance.IsValueCreated && API.GetMainForm != null)
			{
				MBCefLoad.LazyInstance.Value.Initialize();
			}
			base.Validate(context);
		}

		public override void ShowConfig()
		{
			if (!MBCefLoad.LazyInstance.IsValueCreated)
			{
				MBCefLoad.LazyInstance.Value.Initialize();
			}
			base.ShowConfig();
		}
	}
}
