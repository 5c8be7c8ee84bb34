-- Starts the game: a HUD with one marker per bug, then the first level.
-- When the level reports a tapped bug, its marker shows.

local hud = ui.menu()
local markers = {}
for id = 1, 3 do
  local marker = ui.rectangle()
  marker:size(40, 40)
  marker:offset(id * 100, 20)
  marker:hitTested(false)
  marker:visible(false)
  hud:addChild(marker)
  markers[id] = marker
end
hud:show()

level.callbacks.pinned = function(id)
  markers[id]:visible(true)
end

level.begin("level1.lua")
