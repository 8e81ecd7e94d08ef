/*
 * Keeps automation rules in a static cache keyed by instance, filled once from the AutomationRules
 * table when the class is first used, with each row's XML turned back into a rule. The static add
 * and delete methods change the cache and the table together, so the two stay in step only if
 * rules are changed through them. Running a rule checks every condition against a ticket. For
 * overdue and not-updated triggers it then writes a log row so the rule fires once per ticket, and
 * finally runs the actions in order. Edits arrive as JSON, are built into condition and action
 * objects by type name, and are saved back as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Xml.Serialization;
using System.IO;
using System.Web.Helpers;
using Dapper;
using NorviNix;
using System.Globalization;

namespace HelpDesk.BusinessLayer {
	[Serializable()]
	public class AutomationRule {
		public int RuleID { get; set; }
		public int InstanceID { get; set; }
		public string RuleName { get; set; }
		public TriggerType Type { get; set; }
		public List<AutomationCondition> Conditions { get; set; }
		public List<AutomationAction> Actions { get; set; }
		/// <summary>
		/// Shared by every caller for the life of the app domain; each list keeps rules in load or
		/// add order.
		/// </summary>
		private static Dictionary<int, List<AutomationRule>> _rules;
		private static Type[] _allHelpdeskClasses;
		/// <summary>
		/// Null means not yet computed; filled on the first call to GetAllPossibleConditions, as
		/// _actionClasses is by GetAllPossibleActions.
		/// </summary>
		private static Type[] _conditionClasses;
		private static Type[] _actionClasses;

		static AutomationRule() {
			// First() throws if no loaded assembly is named HelpDesk, and the whole type
			// initializer then fails.
			_allHelpdeskClasses = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "HelpDesk").First().GetTypes();
			_conditionClasses = null;
			_actionClasses = null;

			_rules = new Dictionary<int, List<AutomationRule>>();
			using (var dbConn = DBUtils.GetNewOpenConnection()) {
				var ruleRows = dbConn.Query("SELECT RuleID, InstanceID, RuleXml FROM AutomationRules");
				foreach (var ruleRow in ruleRows) {
					// The instance key is created even when the row's XML cannot be read, so that
					// instance may end up with an empty list.
					if (!_rules.ContainsKey(ruleRow.InstanceID))
						_rules.Add(ruleRow.InstanceID, new List<AutomationRule>());
					List<AutomationRule> instanceRules = _rules[ruleRow.InstanceID];
					AutomationRule rule = AutomationRule.FromXml(ruleRow.RuleXml);
					// Unreadable rows are skipped; RuleID and InstanceID come from the table
					// columns and replace whatever the XML held.
					if (rule != null) {
						rule.RuleID = ruleRow.RuleID;
						rule.InstanceID = ruleRow.InstanceID;
						instanceRules.Add(rule);
					}
				}
			}
		}
		/// <summary>
		/// A new rule starts with empty condition and action lists and the TicketCreated trigger.
		/// </summary>
		private AutomationRule() {
			Conditions = new List<AutomationCondition>();
			Actions = new List<AutomationAction>();
			Type = TriggerType.TicketCreated;
		}

		public static IEnumerable<Type> GetAllPossibleConditions() {
			// IsSubclassOf matches derived types at any depth but not AutomationCondition itself.
			if (_conditionClasses == null) _conditionClasses = _allHelpdeskClasses.Where(x => x.IsSubclassOf(typeof(AutomationCondition))).ToArray();
			return _conditionClasses;
		}
		public static IEnumerable<Type> GetAllPossibleActions() {
			if (_actionClasses == null) _actionClasses = _allHelpdeskClasses.Where(x => x.IsSubclassOf(typeof(AutomationAction))).ToArray();
			return _actionClasses;
		}

		private static void CheckIfInstanceIdExists(int instanceId) {
			if (!_rules.ContainsKey(instanceId)) {
				_rules.Add(instanceId, new List<AutomationRule>());
			}
		}
		public static IEnumerable<AutomationRule> GetRulesByInstanceId(int instanceId) {
			// Returns the cached list itself, not a copy, so callers see later adds and deletes.
			CheckIfInstanceIdExists(instanceId);
			return _rules[instanceId];
		}
		public static IEnumerable<AutomationRule> GetAllRules() {
			// Flattened into a new list, so callers can iterate while rules are added or removed.
			return _rules.Values.SelectMany(x => x).ToList();
		}
		public static AutomationRule GetRuleById(int instanceId, int ruleId)
		{
			// Unlike GetRulesByInstanceId, this throws KeyNotFoundException for an instance with
			// no cache entry; an unknown rule id gives null.
			return _rules[instanceId].Where(x => x.RuleID == ruleId).FirstOrDefault();
		}
		public static AutomationRule AddNewRule(int instanceId) {
			CheckIfInstanceIdExists(instanceId);
			// RuleID is 0 here, which makes SaveToDb insert the row and assign the new identity.
			var newRule = new AutomationRule { InstanceID = instanceId };
			_rules[instanceId].Add(newRule);
			newRule.SaveToDb();
			return newRule;
		}
		public static void DeleteRule(AutomationRule rule) {
			// AutomationRule does not override Equals, so this removes only the same cached
			// object.
			_rules[rule.InstanceID].Remove(rule);
			rule.DeleteFromDb();
		}
		/// <summary>
		/// Takes ruleId before instanceId, the reverse of GetRuleById.
		/// </summary>
		public static void DeleteRuleById(int ruleId, int instanceId) {
			var rule = _rules[instanceId].Where(x => x.RuleID == ruleId).FirstOrDefault();
			if (rule != null)
				DeleteRule(rule);
		}
		/// <summary>
		/// Runs the instance's rules of one trigger for a ticket (a new or a closed one). A rule that
		/// throws is logged and the others still run.
		/// </summary>
		public static void ProcessRules(int ticketId, int instanceId, TriggerType type) {
			// ToList takes a snapshot, so the loop is not broken if an action adds or deletes
			// rules.
			foreach (var rule in GetRulesByInstanceId(instanceId).Where(r => r.Type == type).ToList()) {
				try {
					rule.ProcessRule(ticketId);
				}
				catch (Exception e) {
					ExceptionHandler.LogException("Error in automation rule " + rule.RuleID, e);
				}
			}
		}
		/// <summary>
		/// The hourly pass for the TicketOverdue and TicketNotUpdated rules, over the open tickets of
		/// each rule's instance (for TicketOverdue, those whose due date has passed). The automation
		/// logs written by ProcessRule keep a rule from firing twice for one ticket.
		/// </summary>
		public static void ProcessOverdueAndNotUpdatedRules() {
			try {
				foreach (var rule in GetAllRules().Where(r => r.Type == TriggerType.TicketOverdue || r.Type == TriggerType.TicketNotUpdated)) {
					try {
						List<int> ticketIds;
						using (var dbConn = DBUtils.GetNewOpenConnection()) {
							// The due-date clause is added only for TicketOverdue, and "now" is
							// taken per instance.
							ticketIds = dbConn.Query<int>("SELECT IssueID FROM hdIssues WHERE InstanceID=@InstanceID AND StatusID<>3" +
								(rule.Type == TriggerType.TicketOverdue ? " AND DueDate < @Now" : ""),
								new { InstanceID = rule.InstanceID, Now = VariousUtils.GetCurrTime(rule.InstanceID) }).ToList();
						}
						// The query connection is already closed here; each ProcessRule opens its
						// own.
						foreach (var ticketId in ticketIds) {
							try {
								rule.ProcessRule(ticketId);
							}
							catch (Exception e) {
								ExceptionHandler.LogException("Error in automation rule " + rule.RuleID + ", ticket " + ticketId, e);
							}
						}
					}
					catch (Exception e) {
						ExceptionHandler.LogException("Error in automation rule " + rule.RuleID, e);
					}
				}
			}
			catch (Exception e) {
				ExceptionHandler.LogException("Error in automation rules job", e);
			}
		}
		public void ProcessRule(int ticketId) {
			this.ProcessRule(TicketUtils.GetTicketBasicInfo(ticketId));
		}
		public void ProcessRule(TicketBasicInfo ticket) {
			// All conditions must pass; a rule with no conditions matches every ticket.
			foreach (var condition in this.Conditions) {
				if (!condition.CheckCondition(ticket))
					return;
			}

			// The log row is written before any action runs, so if an action throws, the rule
			// still won't fire again for that ticket. Example: rule 7 and ticket 42 insert (7, 42)
			// on the first hourly pass, and later passes find the row and return.
			if (this.Type == TriggerType.TicketNotUpdated) {
				//prevent from executing these rules repeatedly. check if the activity has been already logged
				using (var dbConn = DBUtils.GetNewOpenConnection()) { 
					var logRecord = dbConn.Query("SELECT RuleID FROM NonupdatedAutomationLog WHERE RuleID=@RuleID AND IssueID=@IssueID",
						new { RuleID = this.RuleID, IssueID = ticket.TicketID }).Any();
					if (logRecord)
						return;
					dbConn.Execute("INSERT INTO NonupdatedAutomationLog (RuleID, IssueID) VALUES (@RuleID, @IssueID)",
						new { RuleID = this.RuleID, IssueID = ticket.TicketID });
				}
			}
			else if (this.Type == TriggerType.TicketOverdue) {
				//prevent from executing these rules repeatedly.
				using (var dbConn = DBUtils.GetNewOpenConnection()) {
					var logRecord = dbConn.Query("SELECT RuleID FROM OverdueAutomationLog WHERE RuleID=@RuleID AND IssueID=@IssueID",
						new { RuleID = this.RuleID, IssueID = ticket.TicketID }).Any();
					if (logRecord)
						return;
					dbConn.Execute("INSERT INTO OverdueAutomationLog (RuleID, IssueID) VALUES (@RuleID, @IssueID)",
						new {RuleID=this.RuleID, IssueID=ticket.TicketID});
				}
			}

			// Actions run in list order; an exception stops the rest and goes to the caller, where
			// ProcessRules logs it.
			foreach (var action in Actions) {
				action.Execute(ticket);
			}
		}
		public void UpdateActionsAndConditionsFromJson(string jsonConditions, string jsonActions) {
			// Both lists are cleared first, and SaveToDb runs only after every JSON entry has been
			// built.
			Conditions.Clear();
			Actions.Clear();

			dynamic conds = Json.Decode(jsonConditions);
			foreach (var cond in conds) {
				// ConditionType must be a bare class name in HelpDesk.BusinessLayer, so "X"
				// resolves to HelpDesk.BusinessLayer.X.
				AutomationCondition condObj = Activator.CreateInstance(System.Type.GetType("HelpDesk.BusinessLayer."+(string)cond.ConditionType )) as AutomationCondition;
				condObj.InitFromDynamicObj(cond);
				
				Conditions.Add(condObj);
			}

			dynamic actions = Json.Decode(jsonActions);
			foreach (var action in actions) {
				AutomationAction actObj = Activator.CreateInstance(System.Type.GetType("HelpDesk.BusinessLayer."+(string)action.ActionType)) as AutomationAction;
				actObj.InitFromDynamicObj(action);

				Actions.Add(actObj);
			}
			SaveToDb();
		}
		public override string ToString() {
			// StringWriter reports UTF-16, so the serialized XML declares that encoding.
			StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
			XmlSerializer ser = new XmlSerializer(typeof(AutomationRule));
			ser.Serialize(sw, this);
			return sw.ToString();
		}
		/// <summary>
		/// Returns null when both attempts fail, which the static constructor treats as a row to
		/// skip.
		/// </summary>
		public static AutomationRule FromXml(string xml) {
			XmlSerializer ser = new XmlSerializer(typeof(AutomationRule));
			try {
				using (TextReader reader = new StringReader(xml)) {
					return (AutomationRule)ser.Deserialize(reader);
				}
			}catch {
				//there was a bug allowing NULLs to be saved into automationrules. Let's ignore them
				xml = xml.Replace("<DueDateOffset />", "<DueDateOffset>0</DueDateOffset>");
				try {
					using (TextReader reader = new StringReader(xml)) {
						return (AutomationRule)ser.Deserialize(reader);
					}
				}
				catch {
					return null;
				}
			}
		}
	
		#region DB Methods
		public void SaveToDb() {
			using (var dbConn = DBUtils.GetNewOpenConnection()) {
				// A RuleID of 0 means the rule is not yet stored; the whole rule is rewritten as
				// XML either way.
				if (this.RuleID != 0) {
					dbConn.Execute("UPDATE AutomationRules SET RuleXml=@RuleXml WHERE RuleID=@RuleID",
						new {RuleID=this.RuleID, RuleXml=this.ToString()});
				}
				else {
					// The insert and SCOPE_IDENTITY run in one batch, so the id returned is the
					// one for this insert.
					this.RuleID = dbConn.Query<int>("INSERT INTO AutomationRules (InstanceID, RuleXml) VALUES (@InstanceID, @RuleXml)\r\n" +
						"SELECT CAST(SCOPE_IDENTITY() as int)", new {InstanceID=this.InstanceID, RuleXml=this.ToString() }).FirstOrDefault();
				}
			}
		}
		/// <summary>
		/// Only removes the table row; taking the rule out of the cache is DeleteRule's job.
		/// </summary>
		internal void DeleteFromDb() {
			using (var dbConn = DBUtils.GetNewOpenConnection()) {
				dbConn.Execute("DELETE FROM AutomationRules WHERE RuleID=@RuleID", new {RuleID=this.RuleID});
			}
		}
		#endregion
	}
}
