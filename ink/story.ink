// The game's dialogue. Each NPC in the level plays the knot named as the NPC.
VAR day = 0
VAR debug = false

EXTERNAL give_ability(name)
EXTERNAL end_day()
EXTERNAL open_door(iid)
EXTERNAL shuffle_next_choices()

-> END

=== terminal_intro ===
{day == 0:
    MAIL TERMINAL ONLINE.
- else:
    MAIL TERMINAL ONLINE. DAY {day}.
}
~ shuffle_next_choices()
+ [Ask about the mail]
    Three letters wait for delivery.
    Ajami in the cave has the first one.
    -> END
+ [Ask for help]
    Installing the wall cling module.
    ~ give_ability("wall_cling")
    Jump at a wall and hold toward it to cling.
    -> END
+ [Leave]
    The manual is online. # LINK: https:\/\/example.com
    -> END

=== ajami ===
{day == 0:
    Ajami: Oh, a new courier! Welcome to the cave.
- else:
    Ajami: Back again? It is day {day} already.
}
+ [Ask about the door]
    Ajami: The door is stuck. Let me open it for you.
    ~ open_door("door-cave-1")
    Ajami: There. Mind the spikes.
    -> END
+ [Say goodnight]
    Ajami: Rest well. Tomorrow is another day.
    ~ end_day()
    -> END
