fx_version 'cerulean'
game 'gta5'

client_scripts {
    'Client/bin/Release/**/publish/*.net.dll',
    'Client/target.lua'
}

server_script 'Server/bin/Release/**/publish/*.net.dll'

ui_page 'html/index.html'

files {
    'Client/bin/Release/**/publish/*.dll',
    'settings.ini',
    'Vending.json',
    'html/index.html',
    'html/sounds/*.ogg'
}
