// Does the CRM server's part against the stand-in in stubs/: puts a lead with the addresses given, one
// argument an address as new_name;line1;line2;city;stateorprovince;country;postalcode;phone (an empty
// field left unset), runs FetchLeadAddress on its qualify, creates the account and runs CopyLeadAddress
// in that child Create context, then prints the account and the addresses copied to it.
using CrmStub;
using Microsoft.Xrm.Sdk;
using wfCopyLeadAddress;

string[] fields = { "new_name", "new_address_line1", "new_address_line2", "new_address_city",
    "new_address_stateorprovince", "new_address_country", "new_address_postalcode", "new_address_phone" };
OrganizationService service = new OrganizationService();
Guid leadId = service.Create(new Entity("lead"));
foreach (string argument in args)
{
    Entity address = new Entity("new_leadaddress") { ["new_lead_new_leadaddressid"] = new EntityReference("lead", leadId) };
    string[] values = argument.Split(';');
    for (int i = 0; i < fields.Length && i < values.Length; i++)
        if (values[i] != "")
            address[fields[i]] = values[i];
    service.Create(address);
}

PluginExecutionContext qualify = new PluginExecutionContext();
qualify.InputParameters["LeadId"] = new EntityReference("lead", leadId);
((IPlugin)new FetchLeadAddress()).Execute(new ServiceProvider(qualify, service));

Entity account = new Entity("account");
account.Id = service.Create(account);
PluginExecutionContext create = new PluginExecutionContext(qualify);
create.InputParameters["Target"] = account;
new CopyLeadAddress().Execute(new ServiceProvider(create, service));

Console.WriteLine($"account {account.Id}");
foreach (Entity copied in service.Records.Where(record => record.LogicalName == "new_accountaddress"))
    Console.WriteLine("new_accountaddress " + string.Join("; ", copied.Attributes.Select(attribute =>
        $"{attribute.Key} = {(attribute.Value is EntityReference reference ? reference.Id : attribute.Value)}")));
