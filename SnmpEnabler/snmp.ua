[Components]
netoc=on

[NetOptionalComponents]
SNMP=1
