/*
 * Holds five fixed sets of domain vocabulary (IP and patent law, general law, medical, software
 * and finance) for use by other code. Each set has a display name, a one-line description, a
 * prompt string listing the domain's key terms, and an ordered table of pairs that map a heard
 * form of a phrase to its corrected spelling. The sets are built once as static readonly instances
 * of a nested record and gathered into one array in that order. Nothing here applies the pairs or
 * reads the prompt, so the code that uses these sets decides how text is matched, how case is
 * handled and in what order entries are tried.
 */
using System;

namespace SelriLio.Models;

/// <summary>
/// A static class cannot be instantiated, and every member is a static readonly field. The type's
/// static initializer builds all of them before any of them is first read. The fields cannot be
/// reassigned after that, but the arrays they point to can still be changed element by element. Any
/// code that edits a preset's pairs or the combined list changes what every later reader sees, so
/// the presets should be treated as shared data owned by this class.
/// </summary>
public static class DictionaryPresets
{
    /// <summary>
    /// Each set is a positional record, so Name, Description, RecommendedPrompt and Replacements
    /// become init-only properties set by the constructor in that order. Record equality compares
    /// Replacements by reference because it is an array. Two presets built with identical pairs in
    /// separate arrays are therefore not equal. Each pair is a value tuple whose elements can be
    /// read as Heard and Corrected. The constructor checks nothing, so it accepts a null or empty
    /// array, or duplicate and conflicting pairs, without complaint.
    /// </summary>
    public record Preset(string Name, string Description, string RecommendedPrompt, (string Heard, string Corrected)[] Replacements);

    /// <summary>
    /// The heard forms come in several shapes: letters with periods ("u.s.p.t.o."), letters with
    /// spaces ("i p r"), spelled-out letter names ("eye pee are"), and words split apart ("patent
    /// ability"). Some pairs only change case, as "section 101" to "Section 101". Others, such as
    /// "prior art", map a term to itself, so replacing one with the other leaves the text as it
    /// was. Several heard forms contain shorter ones later or earlier in the list, for example
    /// "mark men hearing" and "mark men", or "prosecution history a stopple" and "a stopple". Which
    /// one takes effect depends on the consumer's matching order.
    /// </summary>
    public static readonly Preset IpPatentLaw = new(
        "IP & Patent Law",
        "Patent prosecution, USPTO practice, and legal Latin terms",
        "Patent prosecution, intellectual property law. Terms: USPTO, PTAB, CAFC, IPR, CBM, PGR, AIA, patentability, nonobviousness, prior art, claim construction, infringement, prosecution history estoppel, Markman, inter partes review, ex parte, prima facie, certiorari, en banc, amicus curiae, res judicata, stare decisis.",
        new[]
        {
            // Agencies & Boards
            ("you es pto", "USPTO"), ("u.s.p.t.o.", "USPTO"), ("us pto", "USPTO"),
            ("pee tab", "PTAB"), ("p tab", "PTAB"), ("p. tab", "PTAB"),
            ("see a f c", "CAFC"), ("c.a.f.c.", "CAFC"), ("caff see", "CAFC"),
            ("eye pee are", "IPR"), ("i.p.r.", "IPR"), ("i p r", "IPR"),
            ("see bee em", "CBM"), ("c.b.m.", "CBM"),
            ("pee gee are", "PGR"), ("p.g.r.", "PGR"),
            ("a.i.a.", "AIA"), ("a i a", "AIA"),
            ("wye poh", "WIPO"), ("w.i.p.o.", "WIPO"),
            ("e.p.o.", "EPO"),
            // USC references
            ("35 u.s.c.", "35 U.S.C."), ("section 101", "Section 101"), ("section 102", "Section 102"),
            ("section 103", "Section 103"), ("section 112", "Section 112"), ("section 271", "Section 271"),
            ("section 314", "Section 314"),
            // Patent terms
            ("patent ability", "patentability"), ("non obvious ness", "nonobviousness"),
            ("non-obvious ness", "nonobviousness"), ("non obvious", "nonobvious"),
            ("obvious ness", "obviousness"), ("re examination", "reexamination"),
            ("re-examination", "reexamination"), ("mark men hearing", "Markman hearing"),
            ("markman", "Markman"), ("mark men", "Markman"),
            ("Alice test", "Alice test"), ("mayo test", "Mayo test"),
            ("a lice", "Alice"),
            ("claim construction", "claim construction"), ("prior art", "prior art"),
            ("file wrapper", "file wrapper"), ("continuation in part", "continuation-in-part"),
            ("pro se", "pro se"), ("a sign ee", "assignee"), ("a sign or", "assignor"),
            ("license see", "licensee"), ("license or", "licensor"),
            ("patent tee", "patentee"), ("in fringer", "infringer"),
            ("means plus function", "means-plus-function"), ("step plus function", "step-plus-function"),
            // Legal Latin
            ("inter parties", "inter partes"), ("inter partis", "inter partes"), ("inter party", "inter partes"),
            ("inter parte's", "inter partes"),
            ("ex parte", "ex parte"), ("ex party", "ex parte"),
            ("prima fascia", "prima facie"), ("prima facia", "prima facie"),
            ("prima fash ee a", "prima facie"),
            ("on bonk", "en banc"), ("on bonc", "en banc"), ("on bon", "en banc"),
            ("in bonk", "en banc"), ("en bonk", "en banc"),
            ("a me cus curie", "amicus curiae"), ("amicus curie", "amicus curiae"),
            ("amicus curry", "amicus curiae"), ("amicus curry a", "amicus curiae"),
            ("certio rari", "certiorari"), ("cert your rari", "certiorari"),
            ("sir sure rari", "certiorari"),
            ("res judicata", "res judicata"), ("res jude a kata", "res judicata"),
            ("stare decisis", "stare decisis"), ("stare de sisis", "stare decisis"),
            ("starry decisis", "stare decisis"),
            ("voire dire", "voir dire"), ("vwa deer", "voir dire"), ("war deer", "voir dire"),
            ("nunc pro tunc", "nunc pro tunc"), ("nunc pro tonk", "nunc pro tunc"),
            ("sua sponte", "sua sponte"), ("su a spawn tay", "sua sponte"),
            ("prosecution history a stopple", "prosecution history estoppel"),
            ("prosecution history estoppel", "prosecution history estoppel"),
            ("a stopple", "estoppel"), ("es topple", "estoppel"),
            ("collateral a stopple", "collateral estoppel"),
            // General legal
            ("summary judgment", "summary judgment"), ("summary judgement", "summary judgment"),
            ("injunctive relief", "injunctive relief"),
            ("declaratory judgment", "declaratory judgment"), ("declaratory judgement", "declaratory judgment"),
            ("writ of mandamus", "writ of mandamus"),
            ("intellectual property", "intellectual property"),
            ("trade secret", "trade secret"), ("trade dress", "trade dress"),
            ("trade mark", "trademark"), ("copy right", "copyright"),
            ("good faith", "good faith"), ("bad faith", "bad faith"),
            ("due diligence", "due diligence"),
            ("freedom to operate", "freedom to operate"),
        });

    /// <summary>
    /// Many pairs repeat ones from the patent preset with the same output, including the
    /// certiorari, voir dire, sua sponte, nunc pro tunc, res judicata, stare decisis, en banc, pro
    /// se and estoppel forms. The fiduciary forms also appear in the finance preset. Some entries
    /// overlap by prefix or containment. "torts" comes before "tort", "negligence" before
    /// "contributory negligence", and "damages" before "punitive damages". Applying the shorter
    /// form first would alter text that the longer entry was meant to match. A few pairs add
    /// punctuation rather than fixing spelling, such as "non compete" to "non-compete" and "l l c"
    /// to "LLC".
    /// </summary>
    public static readonly Preset GeneralLaw = new(
        "General Law",
        "Litigation, contracts, corporate law, and courtroom terms",
        "Legal dictation for litigation, contracts, and corporate law. Terms: plaintiff, defendant, deposition, interrogatories, voir dire, habeas corpus, subpoena, affidavit, indemnification, fiduciary, tort, negligence, malpractice, arbitration, mediation.",
        new[]
        {
            // Legal Latin & procedure
            ("plain tiff", "plaintiff"), ("de fend ant", "defendant"),
            ("depo sition", "deposition"), ("inter rogatories", "interrogatories"),
            ("in terrogatories", "interrogatories"), ("sub pina", "subpoena"),
            ("sub pena", "subpoena"), ("sub peena", "subpoena"),
            ("affidavit", "affidavit"), ("affy david", "affidavit"), ("afi davit", "affidavit"),
            ("habeas corpus", "habeas corpus"), ("habia scorpus", "habeas corpus"),
            ("hay be us corpus", "habeas corpus"),
            ("certio rari", "certiorari"), ("cert your rari", "certiorari"),
            ("sir sure rari", "certiorari"),
            ("mandamus", "mandamus"), ("man dame us", "mandamus"),
            ("in limine", "in limine"), ("in limit nay", "in limine"),
            ("pro bono", "pro bono"), ("pro bone oh", "pro bono"),
            ("ad hock", "ad hoc"),
            ("ipso facto", "ipso facto"), ("ip so facto", "ipso facto"),
            ("bona fide", "bona fide"), ("bone a fide", "bona fide"),
            ("de novo", "de novo"), ("day novo", "de novo"),
            ("pro se", "pro se"), ("pro say", "pro se"),
            ("quid pro quo", "quid pro quo"), ("quid pro co", "quid pro quo"),
            ("mens rea", "mens rea"), ("mens ray uh", "mens rea"),
            ("actus reus", "actus reus"), ("act us ray us", "actus reus"),
            ("voire dire", "voir dire"), ("vwa deer", "voir dire"), ("war deer", "voir dire"),
            ("sua sponte", "sua sponte"), ("su a spawn tay", "sua sponte"),
            ("nunc pro tunc", "nunc pro tunc"), ("nunc pro tonk", "nunc pro tunc"),
            ("res judicata", "res judicata"), ("res jude a kata", "res judicata"),
            ("stare decisis", "stare decisis"), ("starry decisis", "stare decisis"),
            ("on bonk", "en banc"), ("on bonc", "en banc"), ("en bonk", "en banc"),
            ("in dem ni fi cation", "indemnification"), ("in demnification", "indemnification"),
            ("fiduciary", "fiduciary"), ("fi dooshary", "fiduciary"), ("fi do sherry", "fiduciary"),
            ("force mature", "force majeure"), ("force majer", "force majeure"),
            ("force ma jure", "force majeure"),
            ("boilerplate", "boilerplate"), ("non-compete", "non-compete"),
            ("non compete", "non-compete"), ("non-disclosure", "non-disclosure"),
            ("non disclosure", "non-disclosure"),
            // Entity types
            ("n.d.a.", "NDA"), ("n d a", "NDA"),
            ("l.l.c.", "LLC"), ("l l c", "LLC"),
            ("l.l.p.", "LLP"), ("l l p", "LLP"),
            // Torts & liability
            ("torts", "torts"), ("tort", "tort"),
            ("negligence", "negligence"), ("neg ligence", "negligence"),
            ("malpractice", "malpractice"), ("mal practice", "malpractice"),
            ("damages", "damages"), ("punitive damages", "punitive damages"),
            ("compensatory damages", "compensatory damages"),
            ("contributory negligence", "contributory negligence"),
            ("proximate cause", "proximate cause"), ("prox a met cause", "proximate cause"),
            ("statute of limitations", "statute of limitations"),
            // ADR & procedure
            ("arbitration", "arbitration"), ("arbi tration", "arbitration"),
            ("mediation", "mediation"), ("medi ation", "mediation"),
            ("adjudication", "adjudication"), ("ad judi cation", "adjudication"),
            ("a stopple", "estoppel"), ("es topple", "estoppel"),
            ("laches", "laches"), ("lotches", "laches"), ("la shes", "laches"),
        });

    /// <summary>
    /// Unlike most entries, which only repair spelling, some pairs here rewrite a correct word into
    /// a shorter form: "milligrams" becomes "mg", "micrograms" becomes "mcg", and "cc's" becomes
    /// "cc". Several heard forms are short enough to occur inside longer words, such as "stat",
    /// "bpm" and "lateral". "lateral" is also contained in "bilateral" and "by lateral". Matching
    /// on plain substrings rather than whole words would therefore touch more text than the listed
    /// terms. The two scan entries produce different outputs: "c.t. scan" becomes "CT scan" and
    /// "cat scan" becomes "CAT scan".
    /// </summary>
    public static readonly Preset Medical = new(
        "Medical",
        "Clinical terminology, anatomy, procedures, and pharmaceuticals",
        "Medical dictation for clinical notes and patient records. Terms: diagnosis, prognosis, etiology, pathology, bilateral, subcutaneous, intravenous, intramuscular, tachycardia, bradycardia, hypertension, hypotension, dyspnea, edema, hemoglobin, platelets, leukocytes.",
        new[]
        {
            // Vitals
            ("b.p.", "BP"), ("bee pee", "BP"),
            ("h.r.", "HR"), ("bpm", "BPM"),
            ("b.m.i.", "BMI"), ("bee em eye", "BMI"),
            ("s.p.o.2", "SpO2"), ("es pee oh two", "SpO2"),
            // Units
            ("milligrams", "mg"), ("milliliters", "mL"), ("micrograms", "mcg"),
            ("cc's", "cc"),
            // Conditions
            ("tack a card ia", "tachycardia"), ("tacky cardia", "tachycardia"),
            ("brady card ia", "bradycardia"), ("braidy cardia", "bradycardia"),
            ("hyper tension", "hypertension"), ("hypo tension", "hypotension"),
            ("disp nee a", "dyspnea"), ("dis nee a", "dyspnea"),
            ("a deem a", "edema"), ("ee deem a", "edema"),
            ("a neem ia", "anemia"),
            ("a rhythmia", "arrhythmia"), ("uh rhythmia", "arrhythmia"),
            ("fibro my algia", "fibromyalgia"), ("fibro my algae a", "fibromyalgia"),
            ("pneumonia", "pneumonia"), ("new moan ya", "pneumonia"),
            ("septicemia", "septicemia"), ("sept a seem ia", "septicemia"),
            // Anatomical terms
            ("bilateral", "bilateral"), ("by lateral", "bilateral"),
            ("subcutaneous", "subcutaneous"), ("sub cute anius", "subcutaneous"),
            ("intravenous", "intravenous"), ("intra venus", "intravenous"),
            ("intramuscular", "intramuscular"), ("intra muscular", "intramuscular"),
            ("anterior", "anterior"), ("posterior", "posterior"),
            ("lateral", "lateral"), ("medial", "medial"),
            ("proximal", "proximal"), ("distal", "distal"),
            // Spinal regions
            ("thoracic", "thoracic"), ("thor a sic", "thoracic"),
            ("cervical", "cervical"), ("sur vi cal", "cervical"),
            ("lumbar", "lumbar"), ("lum bar", "lumbar"),
            // Procedures & imaging
            ("femoral", "femoral"), ("fem oral", "femoral"),
            ("m.r.i.", "MRI"), ("em are eye", "MRI"),
            ("c.t. scan", "CT scan"), ("cat scan", "CAT scan"),
            ("e.k.g.", "EKG"), ("e.c.g.", "ECG"), ("e.e.g.", "EEG"),
            ("echo cardiogram", "echocardiogram"),
            ("colonoscopy", "colonoscopy"), ("colon oscopy", "colonoscopy"),
            ("endoscopy", "endoscopy"), ("endo scopy", "endoscopy"),
            ("laparoscopic", "laparoscopic"), ("lap a roscopic", "laparoscopic"),
            ("biopsy", "biopsy"), ("by opsy", "biopsy"),
            ("catheterization", "catheterization"), ("cath a ter ization", "catheterization"),
            // Lab values
            ("hemoglobin", "hemoglobin"), ("hemo globe in", "hemoglobin"),
            ("hematocrit", "hematocrit"), ("hema toe crit", "hematocrit"),
            ("leukocytes", "leukocytes"), ("luke a sites", "leukocytes"),
            ("platelets", "platelets"), ("plate lets", "platelets"),
            ("creatinine", "creatinine"), ("cree at a neen", "creatinine"),
            ("electrolytes", "electrolytes"),
            // Common terms
            ("pro r.n.", "PRN"), ("p.r.n.", "PRN"), ("pee are en", "PRN"),
            ("b.i.d.", "BID"), ("t.i.d.", "TID"), ("q.i.d.", "QID"),
            ("q.h.s.", "QHS"), ("stat", "STAT"),
            ("acetaminophen", "acetaminophen"), ("a seta mini fen", "acetaminophen"),
            ("ibuprofen", "ibuprofen"), ("eye bew pro fen", "ibuprofen"),
            ("amoxicillin", "amoxicillin"), ("a mocks a sillin", "amoxicillin"),
            ("metformin", "metformin"), ("met for min", "metformin"),
            ("lisinopril", "lisinopril"), ("lye sin a pril", "lisinopril"),
            ("diagnosis", "diagnosis"), ("die ag no sis", "diagnosis"),
            ("prognosis", "prognosis"), ("prog no sis", "prognosis"),
            ("etiology", "etiology"), ("ee tea ology", "etiology"),
            ("pathology", "pathology"), ("path ology", "pathology"),
            ("differential diagnosis", "differential diagnosis"),
            ("contra indicated", "contraindicated"),
            ("contra indication", "contraindication"),
        });

    /// <summary>
    /// Most pairs here fix casing and joining of product and language names, as "python" to
    /// "Python" or "node js" to "Node.js". Some map ordinary English words to technical ones, for
    /// example "jason" to "JSON", "graphical" to "GraphQL" and "sequel" to "SQL". This changes any
    /// dictated use of those words. "sequel" is contained in "my sequel" and "no sequel", "react"
    /// in "react js", and "a wait" in "async a wait". If the short forms are applied first, the
    /// longer entries can no longer match. The heard form "swift UI" is the only one in this set
    /// with capitals.
    /// </summary>
    public static readonly Preset SoftwareTech = new(
        "Software & Tech",
        "Programming, cloud services, DevOps, and tech terminology",
        "Software engineering dictation. Terms: API, REST, GraphQL, Kubernetes, Docker, microservices, PostgreSQL, MongoDB, Redis, CI/CD, GitHub, OAuth, JWT, WebSocket, TypeScript, React, Node.js, async, middleware, refactor.",
        new[]
        {
            // Languages & Frameworks
            ("java script", "JavaScript"), ("type script", "TypeScript"), ("python", "Python"),
            ("pie thon", "Python"), ("react", "React"), ("react js", "React.js"),
            ("next js", "Next.js"), ("next jazz", "Next.js"), ("node js", "Node.js"),
            ("node jazz", "Node.js"), ("c sharp", "C#"), ("see sharp", "C#"),
            ("dot net", ".NET"), ("swift u i", "SwiftUI"), ("swift UI", "SwiftUI"),
            ("flutter", "Flutter"), ("view js", "Vue.js"), ("angular", "Angular"),
            // DevOps & Infrastructure
            ("kubernetes", "Kubernetes"), ("cooper netties", "Kubernetes"), ("kube er netties", "Kubernetes"),
            ("k 8 s", "K8s"), ("k8s", "K8s"), ("docker", "Docker"),
            ("docker eyes", "Dockerize"), ("a.w.s.", "AWS"), ("a w s", "AWS"),
            ("e.c.2", "EC2"), ("s3 bucket", "S3 bucket"), ("azure", "Azure"),
            ("as your", "Azure"), ("g.c.p.", "GCP"), ("g c p", "GCP"),
            ("terraform", "Terraform"), ("terra form", "Terraform"),
            ("fire base", "Firebase"),
            // Databases
            ("post gress", "PostgreSQL"), ("postgres q l", "PostgreSQL"), ("post gres q l", "PostgreSQL"),
            ("postgres", "PostgreSQL"), ("mongo d.b.", "MongoDB"), ("mongo db", "MongoDB"),
            ("redis", "Redis"), ("read iss", "Redis"),
            ("my s.q.l.", "MySQL"), ("my sequel", "MySQL"),
            ("sequel light", "SQLite"), ("s.q.l.", "SQL"), ("sequel", "SQL"),
            ("no sequel", "NoSQL"),
            // API & Protocol
            ("a.p.i.", "API"), ("a p i", "API"), ("rest a.p.i.", "REST API"),
            ("rest full", "RESTful"), ("graph q l", "GraphQL"), ("graph ql", "GraphQL"),
            ("graphical", "GraphQL"), ("web socket", "WebSocket"), ("web sockets", "WebSockets"),
            ("oh auth", "OAuth"), ("o auth", "OAuth"), ("j.w.t.", "JWT"), ("j w t", "JWT"),
            ("jason", "JSON"), ("j son", "JSON"), ("yam l", "YAML"), ("yaml", "YAML"),
            // CI/CD
            ("c.i. c.d.", "CI/CD"), ("c i c d", "CI/CD"), ("see eye see dee", "CI/CD"),
            ("git hub", "GitHub"), ("git lab", "GitLab"), ("get hub", "GitHub"),
            ("get actions", "GitHub Actions"), ("jenkins", "Jenkins"), ("jen kins", "Jenkins"),
            // Architecture Terms
            ("end point", "endpoint"), ("end points", "endpoints"),
            ("middle ware", "middleware"), ("micro services", "microservices"),
            ("micro service", "microservice"), ("ollama", "Ollama"), ("olama", "Ollama"),
            ("a sink", "async"), ("a wait", "await"), ("async a wait", "async/await"),
            ("cron job", "cron job"), ("refactor", "refactor"), ("re factor", "refactor"),
            ("d.r.y.", "DRY"), ("boilerplate", "boilerplate"), ("boiler plate", "boilerplate"),
            ("tech debt", "tech debt"), ("technical debt", "technical debt"),
            ("lint er", "linter"), ("linting", "linting"),
            ("i.d.e.", "IDE"), ("i d e", "IDE"), ("v.s. code", "VS Code"), ("v s code", "VS Code"),
        });

    /// <summary>
    /// Acronyms usually appear twice, once dotted and once spaced, as "r.o.i." and "r o i" both
    /// becoming "ROI". "gap" is an ordinary word mapped to "GAAP", so every dictated "gap" would
    /// change wherever this preset is applied. "derivative" is a prefix of "derivatives", and
    /// "s.o.x." sits beside the longer "sox compliance". "Dodd Frank" and "Sarbanes Oxley" are
    /// written with capitals, unlike nearly every other heard form here. A match that depends on
    /// case would miss their lowercase forms. "sarbanes ox lee" covers a split lowercase variant.
    /// </summary>
    public static readonly Preset Finance = new(
        "Finance & Accounting",
        "Banking, investment, accounting, and financial reporting terms",
        "Financial dictation for banking and investment. Terms: EBITDA, P&L, ROI, GAAP, amortization, depreciation, fiduciary, derivative, equity, portfolio, arbitrage, liquidity, collateral, securitization, hedge fund, IPO, SEC.",
        new[]
        {
            // Key Metrics
            ("e.b.i.t.d.a.", "EBITDA"), ("e bit da", "EBITDA"), ("ebitda", "EBITDA"),
            ("p and l", "P&L"), ("p&l", "P&L"),
            ("r.o.i.", "ROI"), ("r o i", "ROI"), ("r.o.e.", "ROE"), ("r o e", "ROE"),
            ("g.a.a.p.", "GAAP"), ("gap", "GAAP"), ("i.f.r.s.", "IFRS"), ("i f r s", "IFRS"),
            ("s.e.c.", "SEC"), ("s e c", "SEC"), ("i.p.o.", "IPO"), ("i p o", "IPO"),
            ("e.t.f.", "ETF"), ("e t f", "ETF"), ("n.a.v.", "NAV"), ("n a v", "NAV"),
            ("a.u.m.", "AUM"), ("a u m", "AUM"), ("k.p.i.", "KPI"), ("k p i", "KPI"),
            ("y.o.y.", "YoY"), ("y o y", "YoY"), ("q.o.q.", "QoQ"), ("q o q", "QoQ"),
            // Accounting Terms
            ("amortization", "amortization"), ("amor ta zation", "amortization"),
            ("depreciation", "depreciation"), ("dee pree she ation", "depreciation"),
            ("accrual", "accrual"), ("a cruel", "accrual"),
            ("receivables", "receivables"), ("re ceivables", "receivables"),
            ("payables", "payables"), ("pay ables", "payables"),
            ("balance sheet", "balance sheet"), ("income statement", "income statement"),
            ("cash flow statement", "cash flow statement"), ("general ledger", "general ledger"),
            ("accounts payable", "accounts payable"), ("accounts receivable", "accounts receivable"),
            ("cost basis", "cost basis"), ("write off", "write-off"), ("write down", "write-down"),
            // Financial Instruments
            ("derivative", "derivative"), ("der iva tive", "derivative"),
            ("derivatives", "derivatives"), ("arbitrage", "arbitrage"), ("arbi trage", "arbitrage"),
            ("liquidity", "liquidity"), ("liquid itty", "liquidity"),
            ("collateral", "collateral"), ("co lateral", "collateral"),
            ("securitization", "securitization"), ("secure a tization", "securitization"),
            ("hedge fund", "hedge fund"), ("hedged fund", "hedge fund"),
            ("fiduciary", "fiduciary"), ("fi dooshary", "fiduciary"), ("fi do sherry", "fiduciary"),
            ("portfolio", "portfolio"), ("port folio", "portfolio"),
            ("divestiture", "divestiture"), ("di vest a cher", "divestiture"),
            ("acquisition", "acquisition"), ("acqui sition", "acquisition"),
            // Investment
            ("equity", "equity"), ("equities", "equities"),
            ("fixed income", "fixed income"), ("bond yield", "bond yield"),
            ("coupon rate", "coupon rate"), ("maturity date", "maturity date"),
            ("principal", "principal"), ("compound interest", "compound interest"),
            ("annuity", "annuity"), ("an new itty", "annuity"),
            ("call option", "call option"), ("put option", "put option"),
            ("strike price", "strike price"), ("volatility", "volatility"),
            ("vola tility", "volatility"), ("beta coefficient", "beta coefficient"),
            // Compliance
            ("due diligence", "due diligence"), ("do diligence", "due diligence"),
            ("compliance", "compliance"), ("anti money laundering", "anti-money laundering"),
            ("a.m.l.", "AML"), ("a m l", "AML"), ("k.y.c.", "KYC"), ("k y c", "KYC"),
            ("Dodd Frank", "Dodd-Frank"), ("Sarbanes Oxley", "Sarbanes-Oxley"),
            ("sarbanes ox lee", "Sarbanes-Oxley"), ("sox compliance", "SOX compliance"),
            ("s.o.x.", "SOX"),
        });

    /// <summary>
    /// Static field initializers run in the order they appear in the text. This array must stay
    /// declared after the five presets; if it moved above them, it would capture null references
    /// instead of the built sets. The element order is the order in which consumers that walk this
    /// list will see the presets, with the patent set first and finance last. Adding a new preset
    /// means declaring it above this line and listing it here. Declaring a field alone does not
    /// make it appear in the list.
    /// </summary>
    public static readonly Preset[] All = { IpPatentLaw, GeneralLaw, Medical, SoftwareTech, Finance };
}
