// Stand-in for the game (Minecraft is a host program and is not rebuilt): the class that
// game/minecraft.jar starts in both stand-in clients. It shows what it was given and whether the
// launcher's bootstrap gave its window the icon, then closes its window as a player would.
package net.minecraft.client;

import java.awt.Frame;

public class Minecraft {
    public static void main(String[] args) throws Exception {
        System.out.println("Minecraft stand-in: nickname " + (args.length > 0 ? args[0] : "(none)") + ", session " + (args.length > 1 ? args[1] : "(none)"));
        Frame frame = new Frame("Minecraft");
        frame.setSize(427, 240);
        frame.setVisible(true);
        Thread.sleep(4000);
        System.out.println(frame.getIconImage() != null ? "Window icon: set" : "Window icon: none");
        System.out.println("Someone is closing me!");
        frame.dispose();
        System.exit(1);
    }
}
