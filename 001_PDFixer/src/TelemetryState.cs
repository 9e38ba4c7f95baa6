/*
 * Holds one flat record of an install's identity, two timestamps kept as strings, and many integer
 * usage counts. It is marked as a data contract, so a DataContract serializer, such as the JSON
 * one whose namespace is imported, can write it out and read it back. Each member's explicit Name
 * equals its field name, so these attributes, not the C# identifiers, fix the stored key set. The
 * type has no methods, so callers own every read, increment and save.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PDFixer
{
    /// <summary>
    /// Fields are public and have no initializers, so a fresh instance starts with null strings and
    /// zero counts. A DataContract serializer reading a document that lacks a key leaves that
    /// member at its default.
    /// </summary>
    [DataContract]
    internal sealed class TelemetryState
    {
        /// <summary>
        /// Renaming a field keeps stored data readable only while its Name stays the same. Changing
        /// a Name makes previously saved values for that key come back as null or zero on the next
        /// read.
        /// </summary>
        [DataMember(Name = "install_id")]     public string install_id;
        /// <summary>
        /// The dates are plain strings, so any format or parsing rule lives with the code that sets
        /// and reads them, not here.
        /// </summary>
        [DataMember(Name = "install_date")]   public string install_date;
        [DataMember(Name = "last_upload")]    public string last_upload;
        /// <summary>
        /// Each count is a 32-bit int, so in unchecked code an increment past 2147483647 wraps to a
        /// negative value.
        /// </summary>
        [DataMember(Name = "launches")]       public int launches;
        [DataMember(Name = "pdf_opened")]     public int pdf_opened;
        [DataMember(Name = "pdf_saved")]      public int pdf_saved;
        [DataMember(Name = "signatures_added")] public int signatures_added;
        [DataMember(Name = "images_added")]   public int images_added;
        [DataMember(Name = "text_added")]     public int text_added;
        [DataMember(Name = "pages_added")]    public int pages_added;
        [DataMember(Name = "pages_removed")]  public int pages_removed;
        [DataMember(Name = "activated")]      public int activated;
        [DataMember(Name = "trans_sig_made")] public int trans_sig_made;
        [DataMember(Name = "pdf_saved_as")]   public int pdf_saved_as;
        [DataMember(Name = "viewer_opened")]  public int viewer_opened;
        [DataMember(Name = "license_form_opened")] public int license_form_opened;
        [DataMember(Name = "buy_clicked")]    public int buy_clicked;
        [DataMember(Name = "signtool_opened")] public int signtool_opened;
        [DataMember(Name = "webcam_photo")]   public int webcam_photo;
        [DataMember(Name = "webcam_fallback")] public int webcam_fallback;
        [DataMember(Name = "whiteout_added")] public int whiteout_added;
        // trial-lapsed funnel
        [DataMember(Name = "update_prompt_shown")] public int update_prompt_shown;
        [DataMember(Name = "update_clicked")]      public int update_clicked;
        [DataMember(Name = "expired_launches")]    public int expired_launches;
        [DataMember(Name = "expired_opens")]       public int expired_opens;
        // unified retention-banner CTA counts (which surface, which action)
        [DataMember(Name = "lic_open_bar")]   public int lic_open_bar;
        [DataMember(Name = "lic_open_panel")] public int lic_open_panel;
        [DataMember(Name = "lic_open_print")] public int lic_open_print;
        [DataMember(Name = "lic_open_gate")]  public int lic_open_gate;
        [DataMember(Name = "buy_via_bar")]    public int buy_via_bar;
        [DataMember(Name = "buy_via_panel")]  public int buy_via_panel;
        [DataMember(Name = "buy_via_print")]  public int buy_via_print;
        [DataMember(Name = "buy_via_gate")]   public int buy_via_gate;
        [DataMember(Name = "shell_to_classic")] public int shell_to_classic;
        [DataMember(Name = "shell_to_new")]   public int shell_to_new;
        [DataMember(Name = "update_later")]   public int update_later;
        // cumulative product-usage counts
        [DataMember(Name = "demo_opened")]        public int demo_opened;
        [DataMember(Name = "preset_stamp_added")] public int preset_stamp_added;
        [DataMember(Name = "save_gated")]         public int save_gated;
        [DataMember(Name = "sig_practice_started")] public int sig_practice_started;
        /// <summary>
        /// pdf_saved_total is a separate key from pdf_saved above, and nothing in this type links
        /// their values, so code that updates one does not touch the other.
        /// </summary>
        [DataMember(Name = "pdf_saved_total")]    public int pdf_saved_total;
        [DataMember(Name = "rating_prompt_shown")]   public int rating_prompt_shown;
        [DataMember(Name = "rating_prompt_clicked")] public int rating_prompt_clicked;
        [DataMember(Name = "rating_prompt_later")]   public int rating_prompt_later;
        [DataMember(Name = "rating_prompt_never")]   public int rating_prompt_never;
        [DataMember(Name = "rating_prompt_at_saves")] public int rating_prompt_at_saves;
        // new-user front door (start-screen mix + post-apply CTA + sign hook)
        [DataMember(Name = "start_open_own")]      public int start_open_own;
        [DataMember(Name = "start_open_example")]  public int start_open_example;
        [DataMember(Name = "start_open_recent")]   public int start_open_recent;
        [DataMember(Name = "start_sig_practice")]  public int start_sig_practice;
        [DataMember(Name = "start_letterhead")]    public int start_letterhead;
        [DataMember(Name = "lh_hint_shown")]       public int lh_hint_shown;
        [DataMember(Name = "sign_opened")]         public int sign_opened;
        [DataMember(Name = "sign_done")]           public int sign_done;
        [DataMember(Name = "sign_no_cert")]        public int sign_no_cert;
        [DataMember(Name = "sign_visible")]        public int sign_visible;
        [DataMember(Name = "sign_route")]          public int sign_route;
        [DataMember(Name = "lh_whitefix")]         public int lh_whitefix;
        [DataMember(Name = "ocr_used")]            public int ocr_used;
        [DataMember(Name = "lh_applied")]          public int lh_applied;
        [DataMember(Name = "printed")]             public int printed;
        [DataMember(Name = "watermark_added")]     public int watermark_added;
        [DataMember(Name = "lh_multiply")]         public int lh_multiply;
        [DataMember(Name = "field_added")]         public int field_added;
        [DataMember(Name = "symbol_added")]        public int symbol_added;
        [DataMember(Name = "stamp_added")]         public int stamp_added;
        [DataMember(Name = "edit_word")]           public int edit_word;
        [DataMember(Name = "edit_obj_del")]        public int edit_obj_del;
        [DataMember(Name = "edit_obj_move")]       public int edit_obj_move;
        [DataMember(Name = "edit_img_swap")]       public int edit_img_swap;
        /// <summary>
        /// New counts can be added as further fields with their own Name. Older saved documents
        /// without that key then read it as zero rather than failing.
        /// </summary>
        [DataMember(Name = "lh_hint_clicked")]     public int lh_hint_clicked;
    }
}
