/*
 * Runs the ZATCA Phase 2 library against a local gateway, keeping keys, certificates and state
 * under a per-test temp folder. OnboardAsync wires a file store, API client, compliance tracker,
 * state store and ZatcaService over that folder in the simulation environment. It then generates a
 * CSR and gets the compliance CSID, checks that the production CSID is refused before any check is
 * recorded, runs one compliance check per required key and requests the production CSID. The tests
 * build on this: the production certificate must carry the CSR's key, invoices sent through
 * ZatcaClient must chain hashes and keep Gregorian dates, the first invoice's previous hash is
 * checked, and a tampered invoice is sent.
 */
using System.Xml;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using ZatcaGateway;
using ZatcaPhase2.Config;
using ZatcaPhase2.Models;
using ZatcaPhase2.Sdk;
using ZatcaPhase2.Services;

namespace RetailPOS.Tests.Zatca;

/// <summary>Onboarding, signing and reporting of the ZATCA library against the local gateway.</summary>
public sealed class ZatcaGatewayFlowTests : IAsyncLifetime
{
    /// <summary>
    /// Everything the library writes lands here; DisposeAsync deletes it after stopping the
    /// gateway.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zatca-").FullName;
    private Gateway _gateway = null!;

    public async Task InitializeAsync() => _gateway = await Gateway.StartAsync();

    public async Task DisposeAsync()
    {
        await _gateway.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Environment is simulation, matching the ZatcaEnvironment.Simulation that OnboardAsync builds
    /// its paths and client with.
    /// </summary>
    private static CompanySettings Company() => new()
    {
        Environment = "simulation", Otp = "123456", Vat = "300000000000003", CompanyName = "Test Trading",
        CommonName = "POS-1", CitySubdivisionName = "Olaya", BuildingNumber = "1234", BranchIndustry = "Retail",
        CityName = "Riyadh", Street = "King Fahd Road", PostalZone = "12345", Crn = "1010010000",
    };

    /// <summary>
    /// Any document other than invoice references INV-1, a standard invoice gets a buyer with a VAT
    /// number and other types get none; the single line is 2 × 10 = 20 before tax.
    /// </summary>
    private static InvoiceInput Invoice(string number, string type, string document) => new()
    {
        InvoiceNumber = number, InvoiceType = type, DocumentType = document,
        ReferenceInvoiceNumber = document == "invoice" ? null : "INV-1",
        Buyer = type == "standard" ? new BuyerInput { RegistrationName = "Buyer Co", VatNumber = "311111111111113" } : null,
        Lines = { new LineInput { Name = "Tea", Quantity = 2, UnitPrice = 10m } },
    };

    /// <summary>CSR, compliance CSID, the six compliance documents, then the production CSID.</summary>
    private async Task<(FileStore Store, ZatcaService Service)> OnboardAsync(CompanySettings company)
    {
        var env = ZatcaEnvironment.Simulation;
        var paths = new ZatcaPaths(_dir, env, company.Vat);
        var store = new FileStore(paths);
        // Overriding baseUri sends every API call to the local gateway.
        var api = new ZatcaApiClient(env, baseUri: _gateway.BaseUri);
        var tracker = new ComplianceTracker(paths, env, company.NormalizedVat);
        var onboarding = new OnboardingService(store, api, tracker);
        var states = new FileZatcaStateStore(_dir);
        var service = new ZatcaService(store, api, new InvoiceProcessor(company, store, api), states);

        onboarding.GenerateCsr(company);
        await onboarding.RequestComplianceCsidAsync(company);
        // With no compliance check recorded yet, the production request must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(onboarding.RequestProductionCsidAsync);
        foreach (var key in ComplianceTracker.RequiredKeys)
        {
            // Each required key is split at its first hyphen into type and document, so a key like
            // simplified-invoice would give type simplified and document invoice.
            var type = key.Split('-')[0];
            var document = key.Split('-')[1];
            // The state is fetched again for each check instead of once before the loop.
            var state = await states.GetStateAsync(company.Vat, "simulation");
            var r = await service.RunComplianceCheckAsync(Invoice("CMP-" + key, type, document), state);
            // The tracker keeps each key's pass flag and status; the production request below only
            // succeeds once these are recorded.
            tracker.Record(key, new ComplianceCheckEntry { Title = key, Passed = r.Success, Status = r.Status });
        }
        await onboarding.RequestProductionCsidAsync();
        return (store, service);
    }

    [Fact]
    public async Task Onboarding_ends_with_a_production_certificate_for_the_csr_key()
    {
        var (store, _) = await OnboardAsync(Company());

        Assert.True(store.HasProductionCsid);
        var csr = (Pkcs10CertificationRequest)new PemReader(new StringReader(store.ReadCsr())).ReadObject();
        var production = store.LoadProductionCert();
        // The production certificate's public key must equal the CSR's DER-encoded
        // SubjectPublicKeyInfo, and its serial must differ from the compliance certificate's.
        Assert.Equal(csr.GetCertificationRequestInfo().SubjectPublicKeyInfo.GetDerEncoded(), production.PublicKeyDer);
        Assert.NotEqual(store.LoadComplianceCert().SerialNumber, production.SerialNumber);
    }

    [Fact]
    public async Task Invoices_are_signed_cleared_or_reported_and_each_hash_chains_into_the_next()
    {
        var company = Company();
        await OnboardAsync(company);
        var client = new ZatcaClient(new ZatcaConfiguration
        {
            Company = company, StorageDirectory = _dir, GatewayBaseUri = _gateway.BaseUri,
        });
        ZatcaInvoiceRequest Sale(string number, ZatcaCustomer? customer = null) => new()
        {
            InvoiceNumber = number, Customer = customer,
            Lines = { new ZatcaInvoiceLine { Description = "Tea", Quantity = 2, UnitPrice = 10m } },
        };

        // B-1 is sent with a customer carrying a VAT number and S-2 without one; both must
        // succeed.
        var first = await client.SubmitInvoiceAsync(Sale("B-1", new ZatcaCustomer { Name = "Buyer Co", VatNumber = "311111111111113" }));
        var second = await client.SubmitInvoiceAsync(Sale("S-2"));

        Assert.True(first.Success, first.ErrorMessage);
        Assert.True(second.Success, second.ErrorMessage);
        var xml = new XmlDocument();
        xml.LoadXml(second.SignedXml);
        var ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("cac", InvoiceXmlBuilder.NsCac);
        ns.AddNamespace("cbc", InvoiceXmlBuilder.NsCbc);
        // The PIH reference in the second signed XML must hold the first invoice's hash, chaining
        // the two.
        Assert.Equal(first.InvoiceHash, xml.SelectSingleNode(
            "//cac:AdditionalDocumentReference[cbc:ID='PIH']//cbc:EmbeddedDocumentBinaryObject", ns)!.InnerText);
    }

    [Fact]
    public async Task Invoice_dates_stay_gregorian_under_a_saudi_arabic_culture()
    {
        var company = Company();
        await OnboardAsync(company);
        var client = new ZatcaClient(new ZatcaConfiguration
        {
            Company = company, StorageDirectory = _dir, GatewayBaseUri = _gateway.BaseUri,
        });
        // The year is formatted under the invariant culture before the culture switch, so it is a
        // Gregorian year to compare against.
        var year = DateTime.UtcNow.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // ar-SA uses the Um Al Qura calendar by default, so any date formatting that follows the
        // current culture would print Hijri dates.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ar-SA");
        var sale = await client.SubmitInvoiceAsync(new ZatcaInvoiceRequest
        {
            InvoiceNumber = "S-1", InvoiceDate = new DateTime(2025, 3, 3, 14, 5, 9),
            Lines = { new ZatcaInvoiceLine { Description = "Tea", Quantity = 2, UnitPrice = 10m } },
        });

        Assert.True(sale.Success, sale.ErrorMessage);
        Assert.Contains("<cbc:IssueDate>2025-03-03</cbc:IssueDate>", sale.SignedXml);
        Assert.Contains("<cbc:IssueTime>14:05:09</cbc:IssueTime>", sale.SignedXml);
        // Only the year prefix of SigningTime is checked, since the signing moment is the current
        // time.
        Assert.Contains("<xades:SigningTime>" + year + "-", sale.SignedXml);
    }

    [Fact]
    public void The_first_invoice_of_a_chain_carries_the_hash_of_zero_as_its_previous_hash()
    {
        // Built without any earlier invoice, so the PIH holds the chain's starting value instead
        // of a real invoice hash.
        var xml = new InvoiceXmlBuilder(Company()).Build(Invoice("S-1", "simplified", "invoice"), Guid.NewGuid().ToString());
        var ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("cac", InvoiceXmlBuilder.NsCac);
        ns.AddNamespace("cbc", InvoiceXmlBuilder.NsCbc);

        Assert.Equal("NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==", xml.SelectSingleNode(
            "//cac:AdditionalDocumentReference[cbc:ID='PIH']//cbc:EmbeddedDocumentBinaryObject", ns)!.InnerText);
    }

    [Fact]
    public async Task A_tampered_invoice_is_rejected_while_the_signed_one_is_accepted()
    {
        var (_, service) = await OnboardAsync(Company());
        var signed = service.SignNext(Invoice("S-9", "simplified", "invoice"), new ZatcaState());
        // Replace swaps every >23.00< amount for >2.30< in a copy, and the NotEqual check guards
        // against the replace finding nothing to change.
        var tampered = signed with { Xml = signed.Xml.Replace(">23.00<", ">2.30<") };
        Assert.NotEqual(signed.Xml, tampered.Xml);

        // The tampered copy is sent first; both copies use the same number S-9 and the same false
        // flag.
        var rejected = await service.SendSignedAsync(tampered, false, "S-9", "invoice");
        var accepted = await service.SendSignedAsync(signed, false, "S-9", "invoice");

        Assert.False(rejected.Accepted);
        Assert.True(rejected.Rejected);
        Assert.True(accepted.Accepted, accepted.Exchange.ResponseBody);
    }
}
