// The stand-in controller's policy PAC file (controller-data.json "proxyAutoConfig").
function FindProxyForURL(url, host) {
    return "DIRECT";
}
