using TinyMessenger;

namespace Synotec.Mobile.Models
{
  /// <summary>
  /// Published when a data source refresh begins; DataSourceId identifies which one.
  /// </summary>
  public class DSUpdateStartMessage : ITinyMessage
  {
    // the sender of the command
		public object Sender { get; private set; }
  
		// the data source to be updated
		public Guid DataSourceId { get; set; }
  
		public string ErrorMessage { get; set; }
	}

  public class DSUpdateEndMessage : ITinyMessage
  {
    // the sender of the command
		public object Sender { get; private set; }
  
		// the data source that was updated
		public Guid DataSourceId { get; set; }

		/// <summary>
		/// Set by the publisher of the end message to say whether the refresh altered the stored
		/// data.
		/// </summary>
		public bool DataSourceChanged { get; set; }
  
		public string ErrorMessage { get; set; }
	}
 }
