/*
 * Finds the billing subscription for the current instance and returns its details from the billing
 * API. A subscription ID already stored on the instance is used as is. Otherwise the customer's
 * email is read from the database, that customer's subscriptions are fetched and one is chosen.
 * Its ID is then written back to the Instances table so later calls skip the lookup.
 */
using System;
using System.Linq;
using System.Web;
using Dapper;
using HelpDesk.AvangateAPI;
using HelpDesk.BusinessLayer;
using NorviNix;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

namespace HelpDesk.Models
{
	public class AdminBillingModel
	{
		public static Subscription GetCurrentCustomerSubscription()
		{
			var subscriptionId = Instance.CurrentAvangateSubscriptionID;
			if (string.IsNullOrEmpty(subscriptionId))
			{
				using (var dbConnection = DBUtils.GetNewOpenConnection())
				{
					// Single throws unless exactly one customer row matches the instance's
					// customer ID.
					var customerEmail =
						dbConnection.Query("SELECT Email FROM jitbit_web.dbo.Customers WHERE CustomerID = @customerId",
							new {customerId = Instance.CurrentInstanceCustomerID}).Single().Email;
					var subscriptions = AvangateAPIHelpers.GetSubscriptionsByCustomerEmail((string)customerEmail);
					if (!subscriptions.Any())
						return null;

					// With one subscription it is taken whatever its product. With several, only
					// those whose product name contains "Helpdesk" are considered, and the check
					// is case-sensitive.
					if (subscriptions.Count() == 1)
					{
						subscriptionId = subscriptions.First().SubscriptionReference;
					}
					else
					{
						//multiple subscriptions, let's get the "helpdesk" one
						var helpdeskSubs =
							subscriptions.Where(s => s.Product.ProductName.Contains("Helpdesk"));

						if (!helpdeskSubs.Any())
							return null;

						if (helpdeskSubs.Count() == 1)
						{
							subscriptionId = helpdeskSubs.First().SubscriptionReference;
						}
						else
						{
							// Keeps the one with the later expiration date. Because the comparison
							// is strict, a tie keeps the earlier item: of three subscriptions
							// sharing the latest expiration, the first is kept.
							subscriptionId = helpdeskSubs.Aggregate((prev, next) =>
								Convert.ToDateTime(next.ExpirationDate) >
								Convert.ToDateTime(prev.ExpirationDate)
									? next
									: prev).SubscriptionReference; //with the furthest expiration date
						}

					}


					//let's update the internal database, so we don't have to pull all the subscriptions every time
					if (!string.IsNullOrEmpty(subscriptionId))
					{
						dbConnection.Execute(
							"UPDATE Instances SET AvangateSubscriptionID = @subscriptionId WHERE InstanceID = @instanceId",
							new {subscriptionId, instanceId = Instance.CurrentInstanceID});
					}
					else
					{
						return null; //subscription not found
					}
				}
			}

			return AvangateAPIHelpers.GetSubscriptionInfo(subscriptionId);
		}
	}
}
