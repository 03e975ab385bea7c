<!-- Stand-in for the SaaS web dashboard, an outside server: a placeholder page that python3 -m http.server serves. -->
<!DOCTYPE html>
<html><head><title>WhatsApp Campaigns</title></head>
<body><h1>WhatsApp Campaigns</h1><p>Placeholder for the LeadScraper web dashboard.</p></body></html>
