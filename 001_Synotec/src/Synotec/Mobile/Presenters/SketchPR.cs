/*
 * Drives a drawing page where the user sketches over the background image at SketchPath and can
 * place icon or text annotations. InitialiseModel runs first and takes the binary widget presenter
 * and the path from the parameters. InitialisePage then wires the page's buttons to the draw area.
 * StartAnnotating and FinishAnnotating switch the Annotate and Clear buttons between their normal
 * roles and Save and Cancel while an annotation is pending. On Dispose the drawing is saved next
 * to the source file and handed back to the widget, whose parent then saves the screen's answers.
 */
using System.IO;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Presenters.FormWidgets;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;
using Synotec.Common.Utils;
using Synotec.Common.ServiceModel.Screens;

namespace Synotec.Mobile.Presenters;

public class SketchPR : PagePresenterBase<object, SketchVPage>
{
	public IBinaryWidgetPR BinaryPR { get; set; }
	public string SketchPath { get; set; }

	public int ImgResizeTo => BinaryPR.Parent.ImgResizeTo;

	public SketchPR()
	{
		Title = T.CaptureDrawing;
	}

	protected override void InitialiseModel(object[] parameters)
	{
		// parameters[0] is read as the widget presenter and parameters[1] as the sketch path; a
		// value of the wrong type becomes null through the as cast.
		BinaryPR = parameters[0] as IBinaryWidgetPR;
		SketchPath = parameters[1] as string;
	}

	protected override void InitialisePage()
	{
		base.InitialisePage();

		Page.SketchTitle.Set(BinaryPR.GetTitle(), fontColor: S.Color_TextDark, fontStyle: FontStyle.Bold, fontSize: S.FontSize_L);

		// While an annotation is pending, this button acts as Cancel and discards that annotation
		// instead of erasing the drawing.
		Page.ClearBtn.Set(T.Clear, tapped: () =>
		{
			if (Page.DrawArea.IsAnnotating)
			{
				Page.DrawArea.CancelAnnotation();
				FinishAnnotating();
			}
			else
				Page.DrawArea.Clear();
		});

		// The same button either commits the pending annotation, when it shows Save, or opens the
		// annotation picker.
		Page.AnnoBtn.Set(T.Annotate, tapped: () =>
		{
			if (Page.DrawArea.IsAnnotating)
			{
				Page.DrawArea.CommitAnnotation();
				FinishAnnotating();
			}
			else
				Page.AnnoImages.Visibility = Visibility.Visible;
		});

		Page.ScaleModeBtn.Set(null, "#FFFFFF", fontSize: S.FontSize_M, borderColor: "#A9A9A9", borderWidth: 1, visible: false,
			tapped: () =>
			{
				Page.DrawArea.InStretchMode = !Page.DrawArea.InStretchMode;
				Page.ScaleModeBtn.UpdateUI();
			},
			textFn: v => Page.DrawArea.InStretchMode ? T.Scale : T.Stretch);

		Page.AnnoImages.Set("#FFFFFF", visibility: Visibility.Cloaked);

		Page.ColorBtn.Set(T.Color, tapped: () => 
			Page.DrawArea.PickColor( T.PickAColor, Page.DrawArea.StrokeColor ));

		// A change of stroke colour rebuilds the picker, so new icons and text take the new tint.
		Page.DrawArea.Set("#FFFFFF", drawBgPath: SketchPath, colorChanged: v =>
		{
			SetAnnoImages(v.StrokeColor);
			Page.AnnoImages.UpdateUI();
		}, strokeColor: "#000000");
		
		SetAnnoImages("#000000");
	}

	protected override bool CanShowForceSync => false;

	public string GetAnnoTint(string tint, string icon)
	{
		// Near-black tints, with each channel at most 10, return null for custom provider icons so
		// they keep their own colours; for example "#000000" gives null for such an icon.
		var rgb = tint.ToRGB();
		if (rgb.R <= 10 && rgb.B <= 10 && rgb.G <= 10 && AppUtils.IsCustomProviderIcon(AppConfig.Provider, icon))
			return null;
		return tint;
	}

	/// <summary>
	/// The picker lists the text entry first, then icons Anno1 to Anno20, which makes 21 entries.
	/// </summary>
	private void SetAnnoImages(string tintColor)
	{
		Page.AnnoImages.Clear();
		AddAnnoImage(SystemIcon.AnnoText.ToString(), tintColor);
		for (var i = 1; i < 21; i++)
			AddAnnoImage("Anno" + i, tintColor);
	}

	private void AddAnnoImage(string icon, string tint)
	{
		var size = D.IsTablet ? 100 : 70;
		Page.AnnoImages.Add(new VImage
		{
			Flex =
			{
				Margin = new FlexSpacing(5, 2)
			},
			Icon = icon,
			IconTint = GetAnnoTint(tint, icon),
			Size = size,
			Tapped = () =>
			{
				// An icon starts annotating at once, while the text entry first asks for the text
				// through the input dialog.
				if (icon != SystemIcon.AnnoText.ToString())
				{
					var anno = new VImage
					{
						Icon = icon,
						IconTint = GetAnnoTint(tint, icon),
						Size = size
					};
					StartAnnotating(anno);
				}
				else
				{
					Page.InputDialog.Title = T.Annotate;
					Page.InputDialog.HintText = T.TextHint;
					Page.InputDialog.Message = null;
					Page.InputDialog.Option1 = T.Ok;
					Page.InputDialog.Option2 = T.Cancel;
					Page.InputDialog.OptionSelected = optResult =>
					{
						if(optResult == null)
							return;
						// Only OK with non-empty input creates a label; Cancel or blank input does
						// nothing.
						if (optResult.Option == DialogOption.Option1 && optResult.Input.HasValue())
						{
							var anno = new VLabel
							{
								FontColor = tint,
								FontSize = S.FontSize_L + 4,
								FontStyle = FontStyle.Bold,
								Text = optResult.Input
							};
							StartAnnotating(anno);
						}
					};
					Page.InputDialog.Show();
				}
			}
		});
	}

	private void StartAnnotating(VVisualElement anno)
	{
		if (anno is VImage vImage)
			Page.DrawArea.AddAnnotationImage(vImage);
		else
			Page.DrawArea.AddAnnotationText(anno as VLabel);
		Page.AnnoBtn.Text = T.Save;
		Page.AnnoBtn.Text = T.Save;
		Page.ClearBtn.Text = T.Cancel;
		Page.ScaleModeBtn.Visible = true;
		Page.AnnoImages.Visibility = Visibility.Cloaked;

		ShowInfoMessage(D.MouseOnly ? T.AnnotationMouseHint : T.AnnotationTouchHint, 3000);
	}

	private void FinishAnnotating()
	{
		Page.AnnoBtn.Text = T.Annotate;
		Page.ClearBtn.Text = T.Clear;
		Page.ScaleModeBtn.Visible = false;
		Page.AnnoImages.Visibility = Visibility.Cloaked;
	}

	public void HandleResult(string imgPath)
	{
		// An empty path means no image was saved, so the widget only stops waiting and receives no
		// data.
		if (imgPath.HasValue())
			BinaryPR.SetBinaryData(imgPath);
		else
			BinaryPR.IsWaitingForData = false;
		BinaryPR.Parent.SaveAnswersForCurrentScreen();
	}

	public override void OnResume()
	{
		IsReady = false;
		base.OnResume();
		IsReady = true;
	}

	public override void Dispose()
	{
		if (Page?.DrawArea != null)
		{
			// With no sketch path, imgPath stays empty, so HandleResult only clears the waiting
			// flag.
			string imgPath = string.Empty;
			if (!string.IsNullOrWhiteSpace(SketchPath))
			{
				// The output stays JPEG only when the widget includes geo data and the source is
				// JPEG; for example "site.jpeg" becomes "site_new.jpeg" with geo and
				// "site_new.png" without.
				var newFileName = BinaryPR.IncludeGeo && SketchPath.IsJpegFile() ? 
					"{0}_new.jpeg".FormatSafe(Path.GetFileNameWithoutExtension(SketchPath)) 
					: "{0}_new.png".FormatSafe(Path.GetFileNameWithoutExtension(SketchPath));
				imgPath = Path.Combine(Path.GetDirectoryName(SketchPath), newFileName);
				Page.DrawArea.SaveImage(imgPath, SketchPath, ImgResizeTo);
			}

			HandleResult(imgPath);
		}
		// HandleResult above still needs BinaryPR, so the reference is cleared only after it runs.
		BinaryPR = null;
		base.Dispose();
	}
}
