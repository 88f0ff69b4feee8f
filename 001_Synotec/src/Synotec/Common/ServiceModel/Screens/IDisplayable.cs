namespace Synotec.Common.ServiceModel.Screens;

/// <summary>
/// Displayable design model item
/// </summary>
public interface IDisplayable
{
	string ToString();

	string Icon { get; }

	string SubHeading { get; }
}
