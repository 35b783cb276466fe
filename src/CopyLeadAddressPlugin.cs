/*
 * Two plugins pass a lead id from one pipeline context to another and copy the lead's linked
 * address records onto an account. FetchLeadAddress reads the "LeadId" input parameter and stores
 * it as a string in its context's SharedVariables under "RecentQualifyLeadId". CopyLeadAddress
 * reads that key from its ParentContext, removes it, and queries the new_leadaddress rows joined
 * to that lead. It then creates one new_accountaddress per named row for the account in its
 * "Target" input parameter. The copy happens only when FetchLeadAddress has run in the context
 * that becomes CopyLeadAddress's parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;


namespace wfCopyLeadAddress
{
    /// <summary>
    /// Records which lead is being processed so that a plugin running in a child context can find
    /// it.
    /// </summary>
    public class FetchLeadAddress : IPlugin
    {
        void IPlugin.Execute(IServiceProvider serviceProvider)
        {
            // Obtain Execution Context. 
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            
            //Ensure input parameters exists. 
            if (context.InputParameters.Contains("LeadId"))
            {
                // The input is cast to EntityReference, and only its Id is kept, as a string,
                // which CopyLeadAddress turns back into a Guid.
                EntityReference leadEntity = (EntityReference)context.InputParameters["LeadId"];
                context.SharedVariables.Add("RecentQualifyLeadId", leadEntity.Id.ToString());
            }
        }//end of execute method
    }//end of class

    /// <summary>
    /// Consumes the lead id left by FetchLeadAddress and turns each of that lead's address rows
    /// into an address record on the account being handled.
    /// </summary>
    public class CopyLeadAddress : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain Execution Context. 
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user, so the query and the creates below run with
            // that user's permissions.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            //Get Values from Shared Variable that the Previous Plugin has added
            if (context.ParentContext.SharedVariables.Contains("RecentQualifyLeadId"))
            {
                // The value is read as a string because FetchLeadAddress stored
                // leadEntity.Id.ToString().
                Guid LeadGuid = new Guid((string)context.ParentContext.SharedVariables["RecentQualifyLeadId"]);
                // Removing the key consumes it, so a later run under the same parent context finds
                // no lead id and does nothing.
                context.ParentContext.SharedVariables.Remove("RecentQualifyLeadId");//Remove the Variable from ParentContext Variable 

                // Retrieve the Lead "Address name"
                FilterExpression CRMFilter = new FilterExpression();
                CRMFilter.AddCondition("leadid", ConditionOperator.Equal, LeadGuid);
                // Only leadid is selected from lead itself, and the address columns come back as
                // AliasedValue entries keyed "new_lead_new_contact.<column>". The inner join means
                // a lead with no address rows returns no entities, so nothing gets created.
                QueryExpression QryExp = new QueryExpression
                {
                    EntityName = "lead",
                    ColumnSet = new ColumnSet(new string[] { "leadid" }),
                    Criteria = CRMFilter,
                    Distinct = false,
                    LinkEntities =
                    { 
                      new LinkEntity
                      {
                          // The join matches lead.leadid to
                          // new_leadaddress.new_lead_new_leadaddressid, giving one result row per
                          // address linked to the lead.
                          LinkFromEntityName = "lead", LinkFromAttributeName = "leadid",
                          LinkToEntityName = "new_leadaddress", LinkToAttributeName = "new_lead_new_leadaddressid",
                          JoinOperator = JoinOperator.Inner,
                          Columns = new ColumnSet(new string[]{"new_name","new_address_line1", "new_address_line2", "new_address_city", "new_address_stateorprovince","new_address_country","new_address_postalcode","new_address_phone"}),
                          EntityAlias = "new_lead_new_contact"
                      }
                    }
                 };
                EntityCollection leadEntities = service.RetrieveMultiple(QryExp);




                //You will get target entity from input parameter collection using [] indexer
                Entity accountObject = (Entity)context.InputParameters["Target"];
                // This check comes after the query, so the lookup runs even when Target is not an
                // account.
                if (accountObject.LogicalName != "account")
                    return;
                // If the current entity in the context is a Account //

                foreach (Entity LeadAddress in leadEntities.Entities)
                {
                    // A fresh record is built for each result row.
                    Entity accountAddress = new Entity("new_accountaddress");
                    foreach (KeyValuePair<String, Object> attribute in LeadAddress.Attributes)
                    {
                        // Only keys carrying the link alias are copied, so the plain leadid
                        // attribute is skipped.
                        if (attribute.Key.Contains("new_lead_new_contact"))
                        {
                            // The cast holds because every aliased column arrives wrapped in
                            // AliasedValue.
                            AliasedValue av = (AliasedValue)attribute.Value;

                            // Each alias key maps to the same column name without the prefix. A
                            // column that is null on the lead address is absent from Attributes
                            // and stays unset here.
                            if (attribute.Key == "new_lead_new_contact.new_name")
                            {
                                //Add the new_name into the entity that we will be adding to the Account
                                accountAddress["new_name"] = av.Value;//Name of the New CRM Address
                            }
                            if (attribute.Key == "new_lead_new_contact.new_address_line1")
                            {
                                accountAddress["new_address_line1"] = av.Value;
                            }
                            if (attribute.Key == "new_lead_new_contact.new_address_line2")
                            {
                                accountAddress["new_address_line2"] = av.Value;
                            }
                            if (attribute.Key == "new_lead_new_contact.new_address_city")
                            {
                                accountAddress["new_address_city"] = av.Value;
                            }
                            if (attribute.Key == "new_lead_new_contact.new_address_stateorprovince")
                            {
                                accountAddress["new_address_stateorprovince"] = av.Value;
                            }
                            if (attribute.Key == "new_lead_new_contact.new_address_country")
                            {
                                accountAddress["new_address_country"] = av.Value;
                            }
                            if (attribute.Key == "new_lead_new_contact.new_address_phone")
                            {
                                accountAddress["new_address_phone"] = av.Value;
                            }
                            if (attribute.Key == "new_lead_new_contact.new_address_postalcode")
                            {
                                accountAddress["new_address_postalcode"] = av.Value;
                            }
                        }
                    }



                    //Only process if the Address has a name.
                    if (accountAddress.Contains("new_name") && accountAddress["new_name"] != null)
                    {
                        // Links the new address to the account from Target.
                        accountAddress["new_account_new_accountaddressid"] = new EntityReference("account", accountObject.Id);
                        // One record is created per named row. For example, with three address
                        // rows of which one has no name, two records are created.
                        service.Create(accountAddress);
                    }
                }//end of foreach
            }//end of if statment
        }//end of execute method
    }//end of class
}
