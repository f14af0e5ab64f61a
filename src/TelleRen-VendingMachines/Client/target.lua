-- ox_target bridge: ClientMain raises SetLocales and SetupOxTarget; the options raise its events.
local labels = {}

AddEventHandler('TelleRen-VendingMachines:SetLocales', function(use, outOfOrder)
    labels.use = use
    labels.outOfOrder = outOfOrder
end)

local function machine(entity)
    return exports['TelleRen-VendingMachines']:GetMachineData(entity)
end

-- C# spreads the string[] of hashes over the event's arguments
AddEventHandler('TelleRen-VendingMachines:SetupOxTarget', function(...)
    local models = {}
    for _, hash in ipairs({...}) do
        if hash ~= '' then models[#models + 1] = tonumber(hash) end
    end

    exports.ox_target:addModel(models, {
        {
            name = 'TelleRen-VendingMachines:use',
            icon = 'fa-solid fa-cart-shopping',
            label = labels.use,
            event = 'TelleRen-VendingMachines:DoVendingEvent',
            canInteract = function(entity)
                local data = machine(entity)
                return data.isAlive and not data.isVending
            end
        },
        {
            name = 'TelleRen-VendingMachines:outOfOrder',
            icon = 'fa-solid fa-ban',
            label = labels.outOfOrder,
            event = 'TelleRen-VendingMachines:OutOfOrderEvent',
            canInteract = function(entity)
                return not machine(entity).isAlive
            end
        }
    })
end)
