/*
 * Lists the files attached to one task, which is passed as the first parameter. The list and the
 * empty-state placeholder have opposite visibility tests on the count of Model.Files, so only one
 * of them shows at a time. OnResume reloads the rows from Model.Files, and GetListItem builds each
 * row by index. Tapping a row hands the file's local path to the navigation service to open or
 * download it, and any message that comes back is shown as an alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;
using System.IO;
using ServiceStack;

#pragma warning disable CS8618
namespace Synotec.Mobile.Presenters
{
	public class TaskFilesPR : PagePresenterBase<Models.Task, TaskFilesVPage>
	{
		#region Constructors
		public TaskFilesPR():base()
		{
			Title = T.Files;
		}

		protected override void InitialiseModel(object[] parameters)
		{
			Model = (Models.Task)parameters[0];
		}

		#endregion

		#region Initialisation and state management

		protected override void InitialisePage()
		{
			base.InitialisePage();

			Page.ItemsList.Set(GetListItem, ItemTapped, 
				visibleFn: v => Model.Files.Count() > 0);

			Page.EmptyList.Set(visibleFn: v => Model.Files.Count() == 0);

			Page.EmptyList.Title.Text = string.Format(T.ScreenIsEmpty, Title);
			Page.EmptyList.Icon.Icon = SystemIcon.List.ToString();
		}

		public override void OnResume()
		{
			// Prevent visuals being updated during init phase, to ensure OnResume only updates visuals once
			IsReady = false;
			base.OnResume();

			Page.ItemsList.ReloadData(Model.Files);

			// Resume normal visual updates
			IsReady = true;
		}
		#endregion


		#region Event handlers

		private VListItem GetListItem(int index)
		{
			TaskFileData asset = Model.Files[index];

			VListItem li = new VListItem
			{
				Flex =
				{
					AlignItems = FlexAlign.Center
				}
			};

			// The thumbnail label is the extension without its dot, uppercased, so "report.pdf"
			// gives "PDF". The background colour comes from the file name, with the
			// unselected-background colour passed in.
			li.ThumbBox.Set(Path.GetExtension(asset.Name).Replace(".", "").ToUpperSafe(), "#FFFFFF", bgColor: asset.Name.GetColorForFileType(AppConfig.Styles.Color_UnSelectedBg), fontSize: AppConfig.Styles.FontSize_S);
			li.TitleLeft.Set(Path.GetFileName(asset.Name));
			li.TitleLeft.Flex.Grow = 1;
			li.TitleRight.Set(asset.FileSize.ToFileSizeText(), fontSize: AppConfig.Styles.FontSize_S);
			li.TitleRight.Flex.Padding = FlexExtensions.Left(10, 0, 0, 0);
			// The description line is shown only when Desc is not null or empty.
			li.SubLeft.Set(asset.Desc, "#808080", FontStyle.Italic, fontSize: AppConfig.Styles.FontSize_S, visible: !string.IsNullOrEmpty(asset.Desc));

			li.ResolveExcludeds();
			// Both title widths are set to NaN after ResolveExcludeds, so these values are the
			// ones the row keeps.
			li.TitleLeft.Flex.Width = Single.NaN;
			li.TitleRight.Flex.Width = Single.NaN;
			return li;
		}

		public void ItemTapped(VListView v, int position)
		{
			// A null model or file list, or a position outside the list, is ignored.
			if (Model?.Files == null || Model.Files.Count <= position || position < 0)
				return;

			var file = Model.Files[position];
			
			// The file name is turned into a local path by the task model, and the task Id and
			// TaskFile transfer type go with it so the file can be fetched if it is absent.
			AppConfig.Navigation.OpenFileOrDownload(Model.GetFilePath(file.Name), Model.Id, TransferType.TaskFile, message =>
			{
				if (message.HasValue())
					ShowAlert(message.ToString());
			});
		}
		#endregion
	}
}
