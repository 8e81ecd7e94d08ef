/*
 * Loads an automation rule of the current instance by ID and saves edits to its name, conditions,
 * actions and trigger type.
 */
using System;
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;
using Newtonsoft.Json;

namespace HelpDesk.Models
{
	public class EditRuleModel
	{
		public int RuleId { get; set; }
		public string RuleName { get; set; }
		public AutomationRule Rule { get; private set; }

		public EditRuleModel(int ruleId)
		{
			RuleId = ruleId;
			Rule = AutomationRule.GetRuleById(Instance.CurrentInstanceID, ruleId);
			RuleName = Rule.RuleName;
		}

		/// <summary>
		/// The integer is cast to TriggerType without a range check, and InstanceID is set to the
		/// current instance before the save.
		/// </summary>
		public void SaveRule(string name, string hdnConditions, string hdnActions, int TriggerType)
		{
			Rule.RuleName = name;
			Rule.UpdateActionsAndConditionsFromJson(hdnConditions, hdnActions);
			Rule.Type = (HelpDesk.BusinessLayer.TriggerType)TriggerType;
			Rule.InstanceID = Instance.CurrentInstanceID;
			Rule.SaveToDb();
		}


	}
}
