/*
 * Runs a JavaScript snippet in the shared embedded browser and can keep its result. Execute sets
 * up the browser on the main form and expands variables in the frame name and the script text. It
 * then evaluates the script and converts the result to a string, which is stored when a save
 * variable is named. Validate and ShowConfig initialize the lazily created browser holder when
 * needed.
 */
using System;
using litcore.iecef;
using litsdk;

namespace calriren
{
	[ActivityInfo(Index = 24, Name = "执行Js", RefFile = "node.dll,Plugins", IsFront = false, IsWinForm = true)]
	public class MBCefRunJs : RunJs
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
			string FrameValue = context.ReplaceVar(this.FrameName);
			string JsValue = context.ReplaceVar(this.JsCode);
			string Value = "";
			if (string.IsNullOrEmpty(FrameValue))
			{
				Value = MBCefControl.EvaluateScript(JsValue).ToString();
			}
			else
			{
				Value = MBCefControl.EvaluateScript(JsValue).ToString();
			}
			if (!string.IsNullOrEmpty(SaveVarName))
			{
				context.SetVarStr(this.SaveVarName, Value);
				// Only the length of the result is logged.
				API.WriteLog(string.Format("执行Js变量[{0}]的值 长度:{1}", this.SaveVarName, Value.Length));
			}
			else
			{
				API.WriteLog("执行Js完成");
			}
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
