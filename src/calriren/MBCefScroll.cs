/*
 * Moves the scroll position of the shared embedded browser by sending named action keys. Execute
 * sets up the browser on the main form and then picks the action from the scroll type. The two
 * move types send a numeric offset, and the top and bottom types send fixed actions. Validate and
 * ShowConfig initialize the lazily created browser holder when needed.
 */
using System;
using litcore.ictype;
using litsdk;

namespace calriren
{
	[ActivityInfo(Index = 40, Name = "滚动条移动", RefFile = "node.dll,Plugins", IsFront = false, IsWinForm = true)]
	public sealed class MBCefScroll : litcore.iecef.Scroll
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
			// Scroll types other than the four listed cases do nothing.
			switch (this.ScrollType)
			{
				case ScrollType.VariableMove:
				case ScrollType.VisionMove:
					string move2 = (string)context.ReplaceVar(ScrollBy);
					int enterY1 = 0;
					// Text that is not an integer after variable replacement stops the activity
					// with an exception.
					if (!int.TryParse(move2, out enterY1))
					{
						throw new Exception("滚动条移动变量只能输入数字!！当前输入：" + move2);
					}
					if (ScrollType == ScrollType.VariableMove)
					{
						// VariableMove flips the sign, so input "300" sends "ScrollDown-300",
						// while VisionMove sends "ScrollDown300".
						enterY1 = 0 - enterY1;
					}
					MBCefControl.ExecuteActionKey(string.Format("ScrollDown{0}", enterY1));
					if (ScrollType == ScrollType.VisionMove)
					{
						API.WriteLog("滚动条自动移动" + move2 + "每100毫秒移动一次");
					}
					else
					{
						API.WriteLog("滚动条变量移动:" + move2 + "每100毫秒移动一次");
					}
				return;
				case ScrollType.MoveUp:
					MBCefControl.ExecuteActionKey("ScrollToTop");
					API.WriteLog("滚动条移动到顶部：0");
				return;
				case ScrollType.MoveDown:
					MBCefControl.ExecuteActionKey("ScrollToBottom");
					API.WriteLog("滚动条移动到底部：MaxValue");
				return;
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
