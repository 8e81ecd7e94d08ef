// Stand-in for the Avangate subscription API client (generated WCF proxy): never touches the network and always answers unpaid.
using System;

namespace HelpDesk.AvangateAPI
{
	/// <summary>
	/// Billing stand-in. A login yields a local session; every customer has no subscription; a subscription
	/// asked for by reference is reported expired as of yesterday, with no payment method, no renewal link
	/// and no price.
	/// </summary>
	public class SubscriptionAPIPortTypeClient
	{
		public SubscriptionAPIPortTypeClient()
		{
		}

		/// <summary>A new local session id, or null when an argument is missing.</summary>
		public string login(string MerchantCode, string Date, string Hash)
		{
			if (string.IsNullOrEmpty(MerchantCode) || string.IsNullOrEmpty(Date) || string.IsNullOrEmpty(Hash))
				return null;
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>No subscriptions are found.</summary>
		public Subscription[] searchSubscription(string Hash, string SearchBy, string SearchString, bool Aggregate)
		{
			return new Subscription[0];
		}

		/// <summary>The subscription, expired as of yesterday.</summary>
		public Subscription getSubscription(string Hash, string SubscriptionReference, bool Aggregate)
		{
			return new Subscription
			{
				SubscriptionReference = SubscriptionReference,
				ExpirationDate = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"),
				Product = new Product { ProductName = "" }
			};
		}

		/// <summary>No single sign-on link.</summary>
		public string getSingleSignOn(string Hash, string SubscriptionReference, string Email, int ValidityTime, string AccessPage, string ValidationIp)
		{
			return null;
		}

		/// <summary>No payment method on file.</summary>
		public PaymentInformation getPaymentInformation(string Hash, string SubscriptionReference)
		{
			return null;
		}

		/// <summary>No renewal link.</summary>
		public SubscriptionPaymentDetails getRenewalDetails(string Hash, string SubscriptionReference)
		{
			return new SubscriptionPaymentDetails();
		}

		/// <summary>No price: zero in the asked currency.</summary>
		public RenewalPrice getNextRenewalPrice(string Hash, string SubscriptionReference, string Currency)
		{
			return new RenewalPrice { NetCurrency = Currency };
		}
	}
}
