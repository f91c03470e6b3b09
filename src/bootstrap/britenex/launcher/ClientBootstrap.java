package britenex.launcher;

import java.awt.Frame;
import java.awt.Image;
import java.awt.Toolkit;
import java.net.URL;

/**
 * The game icon module: gives the game's AWT window the owl icon, then starts the game with the
 * launcher's arguments (nickname and session).
 */
public final class ClientBootstrap {
    public static void main(String[] args) throws Exception {
        URL owl = ClientBootstrap.class.getResource("/owl.png");
        if (owl != null) {
            final Image icon = Toolkit.getDefaultToolkit().getImage(owl);
            Thread thread = new Thread(new Runnable() {
                public void run() {
                    // The game opens its frame later, so frames without the icon are looked for
                    // again every half second.
                    while (true) {
                        for (Frame frame : Frame.getFrames()) if (frame.getIconImage() != icon) frame.setIconImage(icon);
                        try { Thread.sleep(500); } catch (InterruptedException e) { return; }
                    }
                }
            }, "BRITENEX icon");
            thread.setDaemon(true);
            thread.start();
        }
        Class.forName("net.minecraft.client.Minecraft").getMethod("main", String[].class).invoke(null, (Object) args);
    }
}
