/*
 * Runs the two plug-ins against the in-memory service. Lead stores a lead with its addresses, and
 * Qualify runs FetchLeadAddress on a fresh context and returns it. Create stores a target record
 * and runs CopyLeadAddress in a child context of the parent passed in. Copied reads back every
 * new_accountaddress row. The qualify context carries the lead id between the plug-ins in its
 * SharedVariables, so a test must pass that same context as the parent for a copy to happen.
 */
using CrmStub;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace wfCopyLeadAddress.Tests
{
    // Calls the plug-ins as the example joins them: FetchLeadAddress on the qualify context, then
    // CopyLeadAddress on the account Create in its child context.
    public class PluginTests
    {
        private static readonly string[] Fields = { "new_address_line1", "new_address_line2", "new_address_city",
            "new_address_stateorprovince", "new_address_country", "new_address_postalcode", "new_address_phone" };
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty store.
        /// </summary>
        private readonly OrganizationService service = new OrganizationService();

        private Guid Lead(params string[] addressNames)
        {
            Guid leadId = service.Create(new Entity("lead"));
            foreach (string name in addressNames)
            {
                Entity address = new Entity("new_leadaddress") { ["new_lead_new_leadaddressid"] = new EntityReference("lead", leadId) };
                foreach (string field in Fields)
                    address[field] = field + " of " + name;
                if (name != null)
                    address["new_name"] = name;
                service.Create(address);
            }
            return leadId;
        }

        private PluginExecutionContext Qualify(Guid leadId)
        {
            PluginExecutionContext qualify = new PluginExecutionContext();
            qualify.InputParameters["LeadId"] = new EntityReference("lead", leadId);
            ((IPlugin)new FetchLeadAddress()).Execute(new ServiceProvider(qualify, service));
            return qualify;
        }

        private Entity Create(IPluginExecutionContext parent, string logicalName = "account")
        {
            Entity target = new Entity(logicalName);
            // The target is stored first so it has an id that the copied addresses can point back
            // to.
            target.Id = service.Create(target);
            PluginExecutionContext create = new PluginExecutionContext(parent);
            create.InputParameters["Target"] = target;
            new CopyLeadAddress().Execute(new ServiceProvider(create, service));
            return target;
        }

        private List<Entity> Copied()
        {
            return service.Records.Where(record => record.LogicalName == "new_accountaddress").ToList();
        }

        [Fact]
        public void QualifyLead_LeavesTheLeadIdOnlyWhenGiven()
        {
            Guid leadId = Guid.NewGuid();
            // The id need not belong to a stored lead; the key is expected to hold it as a string.
            Assert.Equal(leadId.ToString(), Qualify(leadId).SharedVariables["RecentQualifyLeadId"]);

            PluginExecutionContext withoutLead = new PluginExecutionContext();
            ((IPlugin)new FetchLeadAddress()).Execute(new ServiceProvider(withoutLead, service));
            Assert.Empty(withoutLead.SharedVariables);
        }

        [Fact]
        public void AccountCreate_CopiesEachNamedAddressOfTheQualifiedLead()
        {
            // The null entry adds an unnamed address, and the second lead adds an address under
            // another lead; only the named address of the qualified lead is expected to be copied.
            PluginExecutionContext qualify = Qualify(Lead("Head office", null));
            Lead("Other lead's office");

            Entity account = Create(qualify);

            Entity copied = Assert.Single(Copied());
            Assert.Equal("Head office", copied["new_name"]);
            foreach (string field in Fields)
                Assert.Equal(field + " of Head office", copied[field]);
            Assert.Equal(account.ToEntityReference(), copied["new_account_new_accountaddressid"]);
            Assert.False(qualify.SharedVariables.Contains("RecentQualifyLeadId"));
        }

        [Fact]
        public void AccountCreate_WithoutTheKeyInTheParentContext_CopiesNothing()
        {
            Lead("Head office");
            Create(new PluginExecutionContext());
            Assert.Empty(Copied());
        }

        [Fact]
        public void Create_OfATargetThatIsNotAnAccount_CopiesNothing()
        {
            Create(Qualify(Lead("Head office")), "contact");
            Assert.Empty(Copied());
        }

        [Fact]
        public void SecondAccountCreate_UnderTheSameQualify_CopiesNothing()
        {
            PluginExecutionContext qualify = Qualify(Lead("Head office"));
            Create(qualify);
            Create(qualify);
            // The first Create is expected to remove the key from the qualify context, so the
            // second one finds nothing to copy.
            Assert.Single(Copied());
        }
    }
}
