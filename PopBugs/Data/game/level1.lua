-- The first level: three bugs standing in a row, each with a pin body the player can tap.
-- A tapped bug is reported to game.lua through callOut("pinned", id).

local bugs = {}
for id = 1, 3 do
  local pin = body.new()
  pin:add(0, 0, 0, 0, 40)
  local bug = mob.new()
  bug.id = id
  bug:pinBody(pin)
  bug:pos((id - 2) * 240, 0)
  bug:height(id)
  bugs[id] = bug
end

function beforeMove() end
function afterMove() end
function afterUpdate() end

-- hits holds the tapped bugs, highest first.
function handlePin(hits)
  callOut("pinned", hits[1].id)
end
